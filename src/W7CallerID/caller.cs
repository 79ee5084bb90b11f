/*
 * Maps the caller entity, which has a numeric key, a required number and blocked flag, and an
 * optional name, image and phone type. It also exposes the collection of logs tied to it through
 * FK_Caller. Each scalar setter wraps the assignment in ReportPropertyChanging and
 * ReportPropertyChanged so the owning context's change tracker records the edit. SetValidValue
 * enforces the nullability declared in each property's attribute. The attributes let the same
 * class serve both Entity Framework mapping and data-contract serialization.
 */
namespace W7CallerID {
    using System;
    using System.Data.Entity.Core.Objects.DataClasses;
    using System.Xml.Serialization;
    using System.Runtime.Serialization;
    
    [EdmEntityTypeAttribute(NamespaceName="W7CallerIDModel", Name="caller")]
    [Serializable()]
    [DataContractAttribute(IsReference=true)]
    public class caller : EntityObject {
        
        private int _caller_id;
        
        private string _caller_name;
        
        private string _caller_number;
        
        private byte[] _caller_image;
        
        private bool _caller_blocked;
        
        private string _caller_phonetype;

        /// <summary>
        /// Fills exactly the members declared non-nullable, so an entity built this way passes the
        /// nullability checks; for example, Createcaller(7, "100", false) yields a caller with no
        /// name, image or phone type.
        /// </summary>
        public static caller Createcaller(int caller_id, string caller_number, bool caller_blocked) {
            caller caller = new caller();
            caller.caller_id = caller_id;
            caller.caller_number = caller_number;
            caller.caller_blocked = caller_blocked;
            return caller;
        }

        [DataMemberAttribute()]
        [EdmScalarPropertyAttribute(EntityKeyProperty=true, IsNullable=false)]
        public int caller_id {
            get {
                return this._caller_id;
            }
            set {
                // Only the key setter skips the notifications when the value is unchanged, so
                // assigning the same id again does not report a key edit.
                if ((this._caller_id != value)) {
                    this.ReportPropertyChanging("caller_id");
                    this._caller_id = StructuralObject.SetValidValue(value);
                    this.ReportPropertyChanged("caller_id");
                }
            }
        }

        [DataMemberAttribute()]
        [EdmScalarPropertyAttribute(EntityKeyProperty=false, IsNullable=true)]
        public string caller_name {
            get {
                return this._caller_name;
            }
            set {
                this.ReportPropertyChanging("caller_name");
                this._caller_name = StructuralObject.SetValidValue(value, true);
                this.ReportPropertyChanged("caller_name");
            }
        }
        
        [DataMemberAttribute()]
        [EdmScalarPropertyAttribute(EntityKeyProperty=false, IsNullable=false)]
        public string caller_number {
            get {
                return this._caller_number;
            }
            set {
                this.ReportPropertyChanging("caller_number");
                // Passing false makes SetValidValue throw a ConstraintException on null, matching
                // IsNullable=false, so a null number never reaches the field.
                this._caller_number = StructuralObject.SetValidValue(value, false);
                this.ReportPropertyChanged("caller_number");
            }
        }
        
        [DataMemberAttribute()]
        [EdmScalarPropertyAttribute(EntityKeyProperty=false, IsNullable=true)]
        public byte[] caller_image {
            get {
                // Reads go through GetValidValue instead of returning the field directly, and the
                // setter passes true so an absent image may be null.
                return StructuralObject.GetValidValue(this._caller_image);
            }
            set {
                this.ReportPropertyChanging("caller_image");
                this._caller_image = StructuralObject.SetValidValue(value, true);
                this.ReportPropertyChanged("caller_image");
            }
        }
        
        [DataMemberAttribute()]
        [EdmScalarPropertyAttribute(EntityKeyProperty=false, IsNullable=false)]
        public bool caller_blocked {
            get {
                return this._caller_blocked;
            }
            set {
                this.ReportPropertyChanging("caller_blocked");
                this._caller_blocked = StructuralObject.SetValidValue(value);
                this.ReportPropertyChanged("caller_blocked");
            }
        }
        
        [DataMemberAttribute()]
        [EdmScalarPropertyAttribute(EntityKeyProperty=false, IsNullable=true)]
        public string caller_phonetype {
            get {
                return this._caller_phonetype;
            }
            set {
                this.ReportPropertyChanging("caller_phonetype");
                this._caller_phonetype = StructuralObject.SetValidValue(value, true);
                this.ReportPropertyChanged("caller_phonetype");
            }
        }
        
        public caller() {
        }
        
        /// <summary>
        /// SoapIgnore and XmlIgnore keep the collection out of XML serialization, while DataMember
        /// includes it in data-contract output; IsReference=true lets the cycle between caller and
        /// log be written once per object.
        /// </summary>
        [SoapIgnore()]
        [DataMemberAttribute()]
        [XmlIgnore()]
        [EdmRelationshipNavigationPropertyAttribute("W7CallerIDModel", "FK_Caller", "log")]
        public EntityCollection<log> logs {
            get {
                // The relationship name and role string must match the assembly-level FK_Caller
                // declaration; the log role makes this return the logs that belong to this caller.
                return ((IEntityWithRelationships)(this)).RelationshipManager.GetRelatedCollection<log>("W7CallerIDModel.FK_Caller", "log");
            }
            set {
                // A null assignment leaves the current collection in place; a non-null one is
                // attached as this caller's log collection, as happens during deserialization.
                if ((value != null)) {
                    ((IEntityWithRelationships)(this)).RelationshipManager.InitializeRelatedCollection<log>("W7CallerIDModel.FK_Caller", "log", value);
                }
            }
        }
    }
}
