/*
 * Tests the xmlhelper manifest filters and the install and deploy result files, each test working
 * in its own temporary folder. The constructor creates a uniquely named directory under the temp
 * path, and Dispose deletes it recursively, so files one test writes cannot reach another. Root
 * parses an XML string and returns its document element, which is the node the filter parsers
 * take. The result tests write install_result.xml and deploy_result.xml into that folder and read
 * them back through the wrappers.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using utilities;
using xmlhelper;
using xmlhelper.Result;
using Xunit;

namespace XmlHelperTests
{
    /// <summary>Manifest filters (OS version range, platforms, languages) and the install/deploy result files.</summary>
    public class FilterAndResultTests : IDisposable
    {
        /// <summary>
        /// The GUID in "N" format is 32 hex digits with no dashes, so runs that happen at the same
        /// time or leave folders behind never share a path.
        /// </summary>
        private readonly string _dir = Path.Combine(Path.GetTempPath(), "xmlhelper-" + Guid.NewGuid().ToString("N"));

        public FilterAndResultTests()
        {
            Directory.CreateDirectory(_dir);
        }

        public void Dispose()
        {
            Directory.Delete(_dir, true);
        }

        private static XmlNode Root(string xml)
        {
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(xml);
            return doc.DocumentElement;
        }

        /// <summary>
        /// The cases expect upper-cased values ("21h2" gives "21H2"), null for a missing attribute
        /// and "" for an empty one. Both bounds stay null when there is no node at all. They also
        /// stay null when one RequiredOSVersion sits directly under the root and another is nested
        /// deeper.
        /// </summary>
        [Theory]
        [InlineData("<RequiredOSVersion maxosversion=\"21h2\" minosversion=\"rs5\"/>", "21H2", "RS5")]
        [InlineData("<RequiredOSVersion minosversion=\"rs5\"/>", null, "RS5")]
        [InlineData("<RequiredOSVersion maxosversion=\"any\" minosversion=\"\"/>", "ANY", "")]
        [InlineData("", null, null)]
        [InlineData("<RequiredOSVersion maxosversion=\"21h2\"/><x><RequiredOSVersion minosversion=\"rs5\"/></x>", null, null)]
        public void OsVersionRange_GivesBoundsOrLeavesThemOpen(string nodes, string max, string min)
        {
            // GetVersionRange returns true in every case, so only the out values tell a bounded
            // range from an open one.
            Assert.True(OsversionRange.GetVersionRange(Root("<sos>" + nodes + "</sos>"), out string maxVersion, out string minVersion));
            Assert.Equal(max, maxVersion);
            Assert.Equal(min, minVersion);
        }

        [Fact]
        public void SupportedPlatforms_KeepLaunchedPlatformsWithWavesAndAliases()
        {
            string file = Path.Combine(_dir, "SupportedPlatforms.xml");
            // Platform " " has a blank id and is expected to be dropped. Platform 0FFF uses
            // launch="yes" for plugins and launch="True" for OSRI, and only the second counts as
            // launched. The language " fr " comes back trimmed. The OSRI wave "n" is not a number,
            // which leaves just [2].
            File.WriteAllText(file, "<platforms><launch><pluginwaves><launchwave wave=\"1\"><language>en</language><language> fr </language></launchwave></pluginwaves>" +
                "<osriwaves><launchwave wave=\"2\"/><launchwave wave=\"n\"/></osriwaves></launch>" +
                "<platform id=\"0ABC\"><pluginsupport launch=\"true\"><wave>1</wave><wave>3</wave></pluginsupport><osrisupport launch=\"false\"><wave>2</wave></osrisupport>" +
                "<alias><alternateid>0DEF</alternateid></alias></platform><platform id=\" \"><pluginsupport launch=\"true\"/></platform>" +
                "<platform id=\"0FFF\"><pluginsupport launch=\"yes\"><wave>1</wave></pluginsupport><osrisupport launch=\"True\"><wave>2</wave></osrisupport></platform></platforms>");

            PlatformListInfo info = SupportedPlatforms.ParseFile(file);
            Assert.Equal(new[] { "0ABC", "0FFF" }, info.PlatformList.Select(p => p.BiosId));
            PlatformInfo abc = info.PlatformList[0], fff = info.PlatformList[1];
            Assert.True(abc.IsSupportPlugin && !abc.IsSupportOsri && !fff.IsSupportPlugin && fff.IsSupportOsri);
            Assert.Equal(new[] { 1, 3 }, abc.PluginWaveList);
            // A wave list is null rather than empty when that support is not launched, even though
            // 0ABC lists wave 2 under osrisupport.
            Assert.Null(abc.OsriWaveList);
            Assert.Null(fff.PluginWaveList);
            Assert.Equal(new[] { "0DEF" }, abc.AliasIdList);
            WaveLanguageListItem wave = Assert.Single(info.WaveLanguageList);
            Assert.Equal("1:en,fr", wave.Number + ":" + string.Join(",", wave.LanguageList));
            Assert.Equal(new[] { 2 }, info.OsriWaveList);

            // On truncated XML, ParseFile is expected to return null rather than throw.
            File.WriteAllText(file, "<platforms><platform id=\"0ABC\">");
            Assert.Null(SupportedPlatforms.ParseFile(file));
        }

        [Fact]
        public void SupportedLocales_FilterLanguagesByPrefixOrAllowAll()
        {
            // Parse sets both filter and all through ref.
            SupportedLangFilter filter = null;
            bool all = true;
            Assert.True(Common.LocaleInfoWrapper.Parse(Root("<sos><supported_locales><locale>en</locale><locale>pt-br</locale></supported_locales></sos>"), "supported_locales", ref filter, ref all));
            Assert.False(all);
            // Qualify matches by prefix, ignoring case. "en" accepts "EN-us", and "pt-br" accepts
            // "pt-BR" but not "pt-pt". An empty locale is rejected.
            Assert.Equal(new[] { true, true, true, false, false }, new[] { "en", "EN-us", "pt-BR", "pt-pt", "" }.Select(filter.Qualify));

            // An ALL entry sets all to true. The "de" listed after it is not qualified, while "fr"
            // before it is.
            Assert.True(Common.LocaleInfoWrapper.Parse(Root("<sos><supported_locales><locale>fr</locale><locale>ALL</locale><locale>de</locale></supported_locales></sos>"), "supported_locales", ref filter, ref all));
            Assert.True(all);
            Assert.Equal(new[] { true, false }, new[] { "fr-FR", "de-DE" }.Select(filter.Qualify));

            // Two supported_locales elements make Parse fail, and the filter it leaves rejects
            // even "en".
            Assert.False(Common.LocaleInfoWrapper.Parse(Root("<sos><supported_locales><locale>en</locale></supported_locales><supported_locales/></sos>"), "supported_locales", ref filter, ref all));
            Assert.False(filter.Qualify("en"));
        }

        [Fact]
        public void ResultFiles_AreWrittenAndReadBack()
        {
            var program = new ProgramInfo("Test Agent", "2.0.0.1", "Test Publisher");
            var failed = new InstallResultInfo(InstallResultCode.FAIL_CHECKSUM_ERROR, true, program, "/log/a.log", "md5", null);
            Assert.True(new InstallResultWrapper().Build(_dir, failed));
            Assert.True(new InstallResultWrapper().Parse(_dir, out InstallResultInfo read));
            Assert.Equal(new object[] { InstallResultCode.FAIL_CHECKSUM_ERROR, true, "2.0.0.1", "/log/a.log", "md5", "" },
                new object[] { read.ResultCode, read.ShouldRestartSystem, read.ProgInfo.DisplayVersion, read.LogFullPath, read.Fail_reason, read.Warning_message });

            // The plug-in accepts only the exact text SUCCESS as a successful return code.
            var deploy = new DeployResultWrapper();
            Assert.True(deploy.Build(_dir, null, new List<InstallResultInfo>() { new InstallResultInfo(InstallResultCode.SUCCESS, false, program, null), failed }));
            Assert.Contains("<returncode>SUCCESS</returncode>", File.ReadAllText(Path.Combine(_dir, "deploy_result.xml")));
            // With no retry code written, Parse gives null for retry and lists the results in the
            // order they were built.
            Assert.True(deploy.Parse(_dir, out string retry, out List<InstallResultInfo> results));
            Assert.Null(retry);
            Assert.Equal(new[] { "SUCCESS", "FAIL_CHECKSUM_ERROR" }, results.Select(r => r.ResultCode.ToString()));

            // When the deploy file carries only a retry code, results come back empty, not null.
            // The earlier install_result.xml still parses afterwards.
            Assert.True(deploy.Build(_dir, InstallResultCode.RETRY_AFTER_30M.ToString(), null));
            Assert.True(deploy.Parse(_dir, out retry, out results));
            Assert.Equal("RETRY_AFTER_30M", retry);
            Assert.Empty(results);
            Assert.True(new InstallResultWrapper().Parse(_dir, out read));

            // Clean removes the deploy result, so a later Parse returns false.
            deploy.Clean(_dir);
            Assert.False(deploy.Parse(_dir, out retry, out results));
        }

        /// <summary>
        /// Each case lacks one needed part: a known return code, need_restart, an installers
        /// wrapper or any installer. Parse then returns false with a null result.
        /// </summary>
        [Theory]
        [InlineData("<result><installers><installer><returncode>NOT_A_CODE</returncode><need_restart>false</need_restart><program/></installer></installers></result>")]
        [InlineData("<result><installers><installer><returncode>SUCCESS</returncode><program/></installer></installers></result>")]
        [InlineData("<result><installer/></result>")]
        [InlineData("<result><installers/></result>")]
        public void InstallResult_WithoutAValidInstaller_FailsToParse(string xml)
        {
            File.WriteAllText(Path.Combine(_dir, "install_result.xml"), xml);
            Assert.False(new InstallResultWrapper().Parse(_dir, out InstallResultInfo read));
            Assert.Null(read);
        }
    }
}
