/*
 * Top-level scan payload: product, engine and engine version strings, plus the Scan they describe.
 */
using System.Xml.Serialization;

namespace PME.Adapter.Model.Rmm.StartScan
{
    public class Data
    {
        public string ProductVersion { get; set; }

        public string Engine { get; set; }

        public string EngineVersion { get; set; }

        public Scan Scan { get; set; }
    }
}
