/*
 * Data contracts for a JSON speech recognition reply. An OxfordResponse holds one header, with a
 * status, a scenario, the recognised text and a property set, plus an array of results. Each
 * result carries its text, a confidence value, word tokens and property sets. No member sets a
 * Name, so each JSON key must match its member name exactly, including case.
 */
using System.Runtime.Serialization;
using System.ServiceModel.Web;

namespace vfvoicerecognition
{
    [DataContract]
    public class OxfordResponse
    {
        [DataMember] public OxfordResponseheader header { get; set; }
        [DataMember] public OxfordResponseResult[] results { get; set; }
    }

    [DataContract]
    public class OxfordResponseheader
    {
        [DataMember] public string status { get; set; }
        [DataMember] public string scenario { get; set; }
        [DataMember] public string name { get; set; }
        [DataMember] public string lexical { get; set; }
        [DataMember] public OxfordProperty properties { get; set; }
    }

    [DataContract]
    public class OxfordResponseResult
    {
        [DataMember] public string name { get; set; }
        [DataMember] public string lexical { get; set; }
        [DataMember] public float confidence { get; set; }
        [DataMember] public OxfordToken [] tokens { get; set; }
        [DataMember] public OxfordProperty [] properties { get; set; }
    }

    [DataContract]
    public class OxfordToken
    {
        /// <summary>
        /// Tokens and properties use public fields rather than properties, and DataMember
        /// serializes both the same way.
        /// </summary>
        [DataMember] public string token;
        [DataMember] public string lexical;
        [DataMember] public string pronunciation;
    }

    [DataContract]
    public class OxfordProperty
    {
        [DataMember] public string requestid;
        [DataMember] public string NOSPEECH;
        [DataMember] public string FALSERECO;
        [DataMember] public string HIGHCONF;
        [DataMember] public string MIDCONF;
        [DataMember] public string LOWCONF;
    }
}
