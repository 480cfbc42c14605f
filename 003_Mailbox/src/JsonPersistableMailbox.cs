using utilities;

namespace Mailbox
{
	/// <summary>
	/// Serializes the mailbox as JSON, with version "1.0" written into the header on save.
	/// </summary>
	internal class JsonPersistableMailbox : IPersistableMailbox
	{
		private const string _version = "1.0";
        private bool _excludePrivateFields = false;

		public static string VersionInfo { get { return _version; } }

		public string GetMailboxVersion()
		{
			return _version;
		}

		public IMailBox InitFromByteArray(byte[] buffer)
		{
			return Utils.AsJSONObject(buffer, typeof(MailboxData)) as IMailBox;
		}

        public void ExcludePrivateFieldsFromSave(bool excludePrivateFields = false)
        {
            _excludePrivateFields = excludePrivateFields;
        }

        public bool ShouldExcludePrivateFieldsFromSave
        {
            get { return _excludePrivateFields; }
        }

		public byte[] AsByteArray(IMailBox data)
		{
            // Blanking works on a copy, so the caller's mailbox keeps its passwords and users.
            if (ShouldExcludePrivateFieldsFromSave)
            {
                data = Utils.AsJSONObject(Utils.AsJSONBytes(data), typeof(MailboxData)) as IMailBox;
                //clear wifi password
                var networkList = data.GetWifiNetworks() ?? new System.Collections.Generic.List<WifiNetwork>();

                foreach (var item in networkList)
                {
                    item.Password = "";
                }
                data.SetWifiNetworks(networkList);

                //clear proxy passwords; a proxy that is not valid without its password is left out
                ProxyServer proxy = data.GetWiredProxy();
                if (data.SetWiredProxy(new ProxyServer(proxy.proxyName, proxy.port, proxy.authFlag, proxy.loginName)) != Results.Success)
                {
                    data.SetWiredProxy(null);
                }
                proxy = data.GetWifiProxy();
                if (data.SetWifiProxy(new ProxyServer(proxy.proxyName, proxy.port, proxy.authFlag, proxy.loginName)) != Results.Success)
                {
                    data.SetWifiProxy(null);
                }

                //clear local user password
                var list = data.GetWindowsUsers() ?? new System.Collections.Generic.List<WindowsUserSettings>();
                var tmpList = new System.Collections.Generic.List<WindowsUserSettings>();

                // Only users whose account is a WinAcctLocal of type Local are kept. Every other
                // user is left out of the saved list, not just blanked.
                foreach (var item in list)
                {
                    var acct = item.AccountInfo as WinAcctLocal;

                    if (acct != null && acct.GetAcctType() == AccountType.Local)
                    {
                        Utils.Log.Debug("Empty password for user name: " + acct.DisplayName);

                        //ADFS user data has the prefix "ADFS," in its user name. The prefix is used for identifying ADFS user.
                        // So we cannot remove the data entity of ADFS user. Perform the following workaround for keeping the prefix.
                        var tmpAccount = new WinAcctLocal(acct.UserName, "","");
                        var tmp = new WindowsUserSettings(item.SID, item.DisplayName, item.LocalUserName, item.SOSRole, item.KeyBoard, item.Language, tmpAccount);
                        tmpList.Add(tmp);
                    }
                }
                data.SetWindowsUsers(tmpList);
            }

			return Utils.AsJSONBytes(data);
		}
	}
}
