/*
 * Carries one result as a long code and a text, set either through the properties or through the
 * two-argument constructor. A static helper builds a MySQL connection string from the global
 * configuration.
 */
using System;

namespace ProviderDispatcher
{
    public class RES
    {
        private long _resultCode;
        private String _resultText;

        public long ResultCode
        {
            get { return _resultCode; }
            set { _resultCode = value; }
        }

        public string ResultText
        {
            get { return _resultText; }
            set { _resultText = value; }
        }

        public RES()
        {
        }

        /// <summary>
        /// The int code widens implicitly to long when stored, so every int value fits.
        /// </summary>
        public RES(int code, string text)
        {
            ResultCode = code;
            ResultText = text;
        }

        /// <summary>
        /// The alarm database connection for a configuration view, from the DB settings.
        /// </summary>
        public static string GetConnectionString(CfgManagerLib.ConfigurationView cv)
        {
            // The returned string is built only from the DB settings in Alarm.Global.Cfg.
            Helper.Config cfg = Alarm.Global.Cfg;
            // The port is fixed at 3306, and the other four values are filled in from the config
            // in order.
            return String.Format("Server={0};Port=3306;Database={1};Uid={2};Pwd={3};", cfg.DBServer, cfg.DBName, cfg.DBUser, cfg.DBPass);
        }
    }
}
