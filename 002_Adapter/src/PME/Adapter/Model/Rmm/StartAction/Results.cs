using System;
using System.Xml;
using System.Xml.Serialization;

namespace PME.Adapter.Model.Rmm.StartAction
{
    public class Results
    {
        public GeneralStatus GeneralStatus{ get; set; }
    }

    public class GeneralStatus
    {
        /// <summary>
        /// Return value of the script execution. 0 means not reboot required. 1 Reboot is to be completed during maintenance window or a user initiated reboot. 
        /// 2 A reboot is required (no maintenance window)
        /// </summary>
        [XmlAttribute]
        public int Code { get; set; }

        /// <summary>
        /// Actions performed and errors during execution of the script.
        /// </summary>
        [XmlIgnore]
        public string PayLoad { get; set; }

        /// <summary>
        /// Actions performed and errors during execution of the script, enclosed on a CDATA section.
        /// </summary>
        [XmlText]
        public XmlNode[] PayLoadCDATA
        {
            // A fresh document is used only as a node factory; the returned CDATA node is not
            // attached to it.
            get
            {
                // Each read builds a new document and array, so callers should not expect the same
                // node back.
                var dummy = new XmlDocument();
                return new XmlNode[] {
                    dummy.CreateCDataSection(this.PayLoad)
                };
            }
            set
            {
                // A missing text payload clears PayLoad rather than failing.
                if (value == null)
                {
                    this.PayLoad = null;
                    return;
                }

                // Exactly one text node is accepted; for example two adjacent text nodes give
                // "Invalid array length 2".
                if (value.Length != 1)
                {
                    throw new InvalidOperationException(
                        String.Format(
                            "Invalid array length {0}", value.Length));
                }

                var node = value[0];
                // Text and CDATA sections are both character data, so both pass this check.
                var textNode = node as XmlCharacterData;
                if (textNode == null)
                {
                    throw new InvalidOperationException(
                        String.Format("Invalid node type {0}",
                                      node.NodeType));
                }

                // Data holds the unescaped text, so the CDATA markers are not kept in PayLoad.
                this.PayLoad = textNode.Data;
            }
        }
    }
}
