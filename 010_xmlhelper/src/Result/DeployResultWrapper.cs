namespace xmlhelper.Result
{
    // NOTE: currently I can't combine deploy_result.xml and install_result.xml
    public class DeployResultWrapper : GeneralInstallResultWrapper
    {
        /// <summary>
        /// Deploy and install results use separate files, each tied to its subclass by file name.
        /// </summary>
        const string _fileName = "deploy_result.xml";

        public DeployResultWrapper() : base(_fileName)
        {
        }
    }
}
