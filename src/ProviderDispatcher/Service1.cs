/*
 * Runs the socket dispatcher as a Windows service. OnStart creates a SocketDispatch and keeps it
 * in prvd, and OnStop calls Stop on that same instance, so OnStop relies on OnStart having run
 * first.
 */
using System.Windows.Forms;
using System.ServiceProcess;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Converters;

using MySql.Data.MySqlClient;
using MQTTnet;

namespace ProviderDispatcher
{
    public partial class Service1 : ServiceBase
    {
        private SocketDispatch prvd;

        public Service1()
        {
            InitializeComponent();            
        }

        protected override void OnStart(string[] args)
        {
            prvd = new SocketDispatch();
        }

        protected override void OnStop()
        {
            prvd.Stop();
        }
    }
}
