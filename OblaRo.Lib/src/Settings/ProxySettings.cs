/*
 * Stores the host, port, user name, password and domain of a proxy, with each setter going through
 * Notifier.SetProperty. SetDefaults fills in empty strings and port 80, and CopyTo copies all five
 * values without calling a base copy.
 */
namespace OblaRo.Settings
{
    public class ProxySettings : Settings<ProxySettings>
    {
        private string _host;
        private int    _port;
        private string _password;
        private string _domain;
        private string _username;

        public string Host
        {
            get => _host;
            set => Notifier.SetProperty(ref _host, value);
        }

        public int Port
        {
            get => _port;
            set => Notifier.SetProperty(ref _port, value);
        }

        public string Username
        {
            get => _username;
            set => Notifier.SetProperty(ref _username, value);
        }

        public string Password
        {
            get => _password;
            set => Notifier.SetProperty(ref _password, value);
        }

        public string Domain
        {
            get => _domain;
            set => Notifier.SetProperty(ref _domain, value);
        }

        // METHODS
        public override void SetDefaults()
        {
            Host     = string.Empty;
            // Port 80 is the only default that is not empty. Before SetDefaults runs, the strings
            // are null and the port is 0.
            Port     = 80;
            Username = string.Empty;
            Password = string.Empty;
            Domain   = string.Empty;
        }
        
        public override void CopyTo(ProxySettings destination, bool deepCopy = false)
        {
            // Strings are immutable, so sharing them is the same as copying them; deepCopy has no
            // effect here.
            destination.Host     = Host;
            destination.Port     = Port;
            destination.Username = Username;
            destination.Password = Password;
            destination.Domain   = Domain;
        }
    }
}
