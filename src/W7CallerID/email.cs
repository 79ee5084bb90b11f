/*
 * Maps the email entity, which holds an smtp string, a sender, a recipient, a password and an
 * optional port. The recipient in to is the entity key and the only required member; every other
 * value may be null. Setters report each change to the context's tracker and check nullability
 * through SetValidValue.
 */
namespace W7CallerID {
    using System;
    using System.Data.Entity.Core.Objects.DataClasses;
    using System.Xml.Serialization;
    using System.Runtime.Serialization;
    
    [EdmEntityTypeAttribute(NamespaceName="W7CallerIDModel", Name="email")]
    [Serializable()]
    [DataContractAttribute(IsReference=true)]
    public class email : EntityObject {
        
        private string _smtp;
        
        private string _from;
        
        private string _to;
        
        private string _password;
        
        private Nullable<int> _port;

        /// <summary>
        /// Takes only to because it is the single non-nullable member; Createemail(null) fails in
        /// the setter with a ConstraintException.
        /// </summary>
        public static email Createemail(string to) {
            email email = new email();
            email.to = to;
            return email;
        }

        [DataMemberAttribute()]
        [EdmScalarPropertyAttribute(EntityKeyProperty=false, IsNullable=true)]
        public string smtp {
            get {
                return this._smtp;
            }
            set {
                this.ReportPropertyChanging("smtp");
                // Passing true lets the value be null, matching IsNullable=true on the attribute.
                this._smtp = StructuralObject.SetValidValue(value, true);
                this.ReportPropertyChanged("smtp");
            }
        }
        
        [DataMemberAttribute()]
        [EdmScalarPropertyAttribute(EntityKeyProperty=false, IsNullable=true)]
        public string from {
            get {
                return this._from;
            }
            set {
                this.ReportPropertyChanging("from");
                this._from = StructuralObject.SetValidValue(value, true);
                this.ReportPropertyChanged("from");
            }
        }
        
        [DataMemberAttribute()]
        [EdmScalarPropertyAttribute(EntityKeyProperty=true, IsNullable=false)]
        public string to {
            get {
                return this._to;
            }
            set {
                // Because to is the key, assigning the same value again is skipped without
                // notifications, and a different value is reported as an edit to a key property.
                if ((this._to != value)) {
                    this.ReportPropertyChanging("to");
                    this._to = StructuralObject.SetValidValue(value, false);
                    this.ReportPropertyChanged("to");
                }
            }
        }
        
        [DataMemberAttribute()]
        [EdmScalarPropertyAttribute(EntityKeyProperty=false, IsNullable=true)]
        public string password {
            get {
                return this._password;
            }
            set {
                this.ReportPropertyChanging("password");
                this._password = StructuralObject.SetValidValue(value, true);
                this.ReportPropertyChanged("password");
            }
        }
        
        [DataMemberAttribute()]
        [EdmScalarPropertyAttribute(EntityKeyProperty=false, IsNullable=true)]
        public Nullable<int> port {
            get {
                return this._port;
            }
            set {
                this.ReportPropertyChanging("port");
                this._port = StructuralObject.SetValidValue(value);
                this.ReportPropertyChanged("port");
            }
        }
        
        public email() {
        }
    }
}
