using System;
using System.Configuration;
using System.Data;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;
using Xunit;

// The tests share the order data file, the verify token file and the log.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Torvoza.Kingshop.Safe.Tests
{
    /// <summary>
    /// The orders and shops that the application server stand-in reads, written to the file that
    /// StubOrderDataFile names; receivers are stored as ciphers made with the given stand-in format.
    /// </summary>
    internal class OrderData
    {
        public const string Stored = "***";
        private readonly DataSet _data = new DataSet();
        private readonly Func<string, string> _encrypt;

        public OrderData(Func<string, string> encrypt)
        {
            _encrypt = encrypt;
            DataTable orders = _data.Tables.Add("KS2_RetailOrder");
            foreach (string column in new[] { "RetailOrderID", "EOrderID", "OldEOrderID", "KSCustomer_ID", "ReceiverName", "ReceiverMobile", "ReceiverPhone", "ReceiverAddress",
                "ReceiverNameEncrypt", "ReceiverMobileEncrypt", "ReceiverPhoneEncrypt", "ReceiverAddressEncrypt", "ReceiverNameStringIndex", "ReceiverMobileStringIndex", "ReceiverPhoneStringIndex" })
            {
                orders.Columns.Add(column);
            }
            orders.Columns.Add("IsManual", typeof(bool));
            orders.Columns.Add("PlatformID", typeof(int));
            DataTable customers = _data.Tables.Add("KS2_Customer");
            customers.Columns.Add("KSCustomer_ID");
            customers.Columns.Add("SessionKey");
        }

        public static string Pdd(string plain) => "~" + Convert.ToBase64String(Encoding.UTF8.GetBytes(plain)) + "~";

        public static string Vip(string plain) => "VIPE:" + Convert.ToBase64String(Encoding.UTF8.GetBytes(plain));

        public OrderData Shop(string customerId, string sessionKey)
        {
            _data.Tables["KS2_Customer"].Rows.Add(customerId, sessionKey);
            return this;
        }

        /// <summary>
        /// An order whose receiver is name (or nameCipher as it is), mobile and address; the plain columns hold Stored.
        /// </summary>
        public OrderData Order(string retailOrderId, string eOrderId, int platformId, string customerId, string name, string mobile, string address, bool isManual = false, string nameCipher = null)
        {
            DataRow row = _data.Tables["KS2_RetailOrder"].NewRow();
            row["RetailOrderID"] = retailOrderId;
            row["EOrderID"] = eOrderId;
            row["OldEOrderID"] = "";
            row["KSCustomer_ID"] = customerId;
            row["ReceiverName"] = row["ReceiverMobile"] = row["ReceiverPhone"] = row["ReceiverAddress"] = Stored;
            row["ReceiverNameEncrypt"] = nameCipher ?? _encrypt(name);
            row["ReceiverMobileEncrypt"] = _encrypt(mobile);
            row["ReceiverAddressEncrypt"] = _encrypt(address);
            row["IsManual"] = isManual;
            row["PlatformID"] = platformId;
            _data.Tables["KS2_RetailOrder"].Rows.Add(row);
            return this;
        }

        public void Save()
        {
            _data.WriteXml(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, ConfigurationManager.AppSettings["StubOrderDataFile"]), XmlWriteMode.WriteSchema);
        }

        /// <summary>
        /// A caller's order table: RetailOrderID and the receiver columns, each holding "old",
        /// with the cipher columns and PlatformID when asked.
        /// </summary>
        public static DataTable CallerTable(bool withCipherColumns, int? platformId, params string[] retailOrderIds)
        {
            DataTable table = PddSafeLog.GetEmptyDataTableForReceiverInfo();
            if (withCipherColumns)
            {
                foreach (string column in PddSafeLog._encryptColumns)
                {
                    table.Columns.Add(column);
                }
            }
            if (platformId != null)
            {
                table.Columns.Add("PlatformID", typeof(int));
            }
            foreach (string retailOrderId in retailOrderIds)
            {
                DataRow row = table.NewRow();
                row["RetailOrderID"] = retailOrderId;
                row["ReceiverName"] = row["ReceiverMobile"] = row["ReceiverPhone"] = row["ReceiverAddress"] = "old";
                if (platformId != null)
                {
                    row["PlatformID"] = platformId;
                }
                table.Rows.Add(row);
            }
            return table;
        }

        public static DataRow Row(DataTable table, string retailOrderId) => table.AsEnumerable().Single(a => (string)a["RetailOrderID"] == retailOrderId);

        public static string Receiver(DataTable table, string retailOrderId)
        {
            DataRow row = Row(table, retailOrderId);
            return row["ReceiverName"] + "|" + row["ReceiverMobile"] + "|" + row["ReceiverAddress"];
        }

        /// <summary>
        /// Runs call on table in a new AppDomain whose config file has the setting key set to value, as the
        /// program runs with that setting, and returns the table as the call left it.
        /// </summary>
        public static DataTable WithSetting(string key, string value, DataTable table, Action<DataTable> call)
        {
            XmlDocument config = new XmlDocument();
            config.Load(AppDomain.CurrentDomain.SetupInformation.ConfigurationFile);
            ((XmlElement)config.SelectSingleNode("//appSettings/add[@key='" + key + "']")).SetAttribute("value", value);
            string file = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "WithSetting.config");
            config.Save(file);
            AppDomain domain = AppDomain.CreateDomain(key, null, new AppDomainSetup { ApplicationBase = AppDomain.CurrentDomain.BaseDirectory, ConfigurationFile = file });
            try
            {
                Runner runner = (Runner)domain.CreateInstanceAndUnwrap(typeof(Runner).Assembly.FullName, typeof(Runner).FullName);
                return runner.Run(table, call);
            }
            finally
            {
                AppDomain.Unload(domain);
            }
        }

        public class Runner : MarshalByRefObject
        {
            public DataTable Run(DataTable table, Action<DataTable> call)
            {
                call(table);
                return table;
            }
        }

        /// <summary>
        /// What the program's text log gained while action ran.
        /// </summary>
        public static string LogOf(Action action)
        {
            string file = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Log", DateTime.Now.ToString("yyyyMMdd") + ".txt");
            long before = File.Exists(file) ? new FileInfo(file).Length : 0;
            action();
            byte[] log = File.Exists(file) ? File.ReadAllBytes(file) : new byte[0];
            return Encoding.UTF8.GetString(log, (int)before, log.Length - (int)before);
        }
    }
}
