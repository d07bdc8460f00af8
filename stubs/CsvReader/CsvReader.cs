// Stand-in for LumenWorks' CSV reader (not served): a data reader over CsvHelper's.
using System.Globalization;
using System.IO;
using CsvHelper.Configuration;

namespace LumenWorks.Framework.IO.Csv
{
    public class CsvReader : CsvHelper.CsvDataReader
    {
        public CsvReader(TextReader reader, bool hasHeaders)
            : base(new CsvHelper.CsvReader(reader, new CsvConfiguration(CultureInfo.InvariantCulture) { HasHeaderRecord = hasHeaders }))
        {
        }
    }
}
