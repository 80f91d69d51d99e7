// Stand-in for the application server's database: reads the tables from an XML DataSet file
// (DataSet.WriteXml with schema) named by the setting StubOrderDataFile, relative to the program's folder.
using System;
using System.Configuration;
using System.Data;
using System.IO;

namespace Torvoza.Kingshop.Agent
{
    internal static class StubData
    {
        internal static DataSet Load()
        {
            string file = ConfigurationManager.AppSettings["StubOrderDataFile"];
            if (string.IsNullOrWhiteSpace(file))
            {
                throw new ConfigurationErrorsException("The setting StubOrderDataFile names no order data file.");
            }
            DataSet data = new DataSet();
            data.ReadXml(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, file), XmlReadMode.ReadSchema);
            return data;
        }
    }
}
