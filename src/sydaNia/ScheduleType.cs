/*
 * Holds one schedule entry as public properties over private backing fields, shaped for
 * System.Xml.Serialization, and no property checks or converts its value. The comment and tariff
 * values each pair with a bool Specified flag that XmlSerializer reads to decide whether to write
 * them.
 */
namespace sydaNia {
    using System.Xml.Serialization;

    public class ScheduleType {

        private string codeField;

        private string commentField;

        /// <summary>
        /// Defaults to false, so a comment that is set without also setting commentSpecified to
        /// true is left out of the serialized output.
        /// </summary>
        private bool commentFieldSpecified;

        private string idField;

        private int lengthMinutesField;

        private string nameField;

        private bool overtimeField;

        private string startTimeField;

        private decimal tariffField;

        /// <summary>
        /// A decimal cannot be null, so this flag is what tells an absent tariff apart from a
        /// tariff of 0.
        /// </summary>
        private bool tariffFieldSpecified;

        public string code {
            get {
                return this.codeField;
            }
            set {
                this.codeField = value;
            }
        }

        public string comment {
            get {
                return this.commentField;
            }
            set {
                this.commentField = value;
            }
        }

        /// <summary>
        /// XmlIgnore keeps the flag itself out of the XML. XmlSerializer finds it by the name
        /// pattern member plus Specified, and sets it when it reads a comment element.
        /// </summary>
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public bool commentSpecified {
            get {
                return this.commentFieldSpecified;
            }
            set {
                this.commentFieldSpecified = value;
            }
        }

        public string id {
            get {
                return this.idField;
            }
            set {
                this.idField = value;
            }
        }

        /// <summary>
        /// There is no Specified companion here or on overtime, so both are always written, as 0 or
        /// false when never set.
        /// </summary>
        public int lengthMinutes {
            get {
                return this.lengthMinutesField;
            }
            set {
                this.lengthMinutesField = value;
            }
        }

        public string name {
            get {
                return this.nameField;
            }
            set {
                this.nameField = value;
            }
        }

        public bool overtime {
            get {
                return this.overtimeField;
            }
            set {
                this.overtimeField = value;
            }
        }

        /// <summary>
        /// Kept as a plain string, so no time format is checked or parsed here.
        /// </summary>
        public string startTime {
            get {
                return this.startTimeField;
            }
            set {
                this.startTimeField = value;
            }
        }

        public decimal tariff {
            get {
                return this.tariffField;
            }
            set {
                this.tariffField = value;
            }
        }

        /// <summary>
        /// Works like commentSpecified: set it to true whenever a tariff should appear in the
        /// output.
        /// </summary>
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public bool tariffSpecified {
            get {
                return this.tariffFieldSpecified;
            }
            set {
                this.tariffFieldSpecified = value;
            }
        }
    }
}
