/*
 * Maps the log entity, in which each entry has a numeric key, the id of the caller it belongs to,
 * a required timestamp and an optional line string. The caller and callerReference properties
 * expose the caller end of FK_Caller. Because that relationship is declared as a foreign-key
 * association, caller_id and the navigation reference describe the same link. Scalar setters
 * notify the change tracker around each assignment.
 */
namespace W7CallerID {
    using System;
    using System.ComponentModel;
    using System.Data.Entity.Core.Objects.DataClasses;
    using System.Xml.Serialization;
    using System.Runtime.Serialization;
    
    [EdmEntityTypeAttribute(NamespaceName="W7CallerIDModel", Name="log")]
    [Serializable()]
    [DataContractAttribute(IsReference=true)]
    public class log : EntityObject {
        
        private int _log_id;
        
        private int _caller_id;
        
        private System.DateTime _log_time;
        
        private string _line;

        /// <summary>
        /// Sets the three non-nullable members; for example, Createlog(1, 7, DateTime.Now) builds a
        /// log that points at the caller whose caller_id is 7, with line left null.
        /// </summary>
        public static log Createlog(int log_id, int caller_id, System.DateTime log_time) {
            log log = new log();
            log.log_id = log_id;
            log.caller_id = caller_id;
            log.log_time = log_time;
            return log;
        }

        [DataMemberAttribute()]
        [EdmScalarPropertyAttribute(EntityKeyProperty=true, IsNullable=false)]
        public int log_id {
            get {
                return this._log_id;
            }
            set {
                if ((this._log_id != value)) {
                    this.ReportPropertyChanging("log_id");
                    this._log_id = StructuralObject.SetValidValue(value);
                    this.ReportPropertyChanged("log_id");
                }
            }
        }
        
        [DataMemberAttribute()]
        [EdmScalarPropertyAttribute(EntityKeyProperty=false, IsNullable=false)]
        public int caller_id {
            get {
                return this._caller_id;
            }
            // caller_id is not a key member, and unlike log_id its setter notifies even when the
            // value is unchanged.
            set {
                this.ReportPropertyChanging("caller_id");
                this._caller_id = StructuralObject.SetValidValue(value);
                this.ReportPropertyChanged("caller_id");
            }
        }
        
        [DataMemberAttribute()]
        [EdmScalarPropertyAttribute(EntityKeyProperty=false, IsNullable=false)]
        public System.DateTime log_time {
            get {
                return this._log_time;
            }
            set {
                this.ReportPropertyChanging("log_time");
                this._log_time = StructuralObject.SetValidValue(value);
                this.ReportPropertyChanged("log_time");
            }
        }
        
        [DataMemberAttribute()]
        [EdmScalarPropertyAttribute(EntityKeyProperty=false, IsNullable=true)]
        public string line {
            get {
                return this._line;
            }
            set {
                this.ReportPropertyChanging("line");
                this._line = StructuralObject.SetValidValue(value, true);
                this.ReportPropertyChanged("line");
            }
        }
        
        public log() {
        }
        
        [SoapIgnore()]
        [DataMemberAttribute()]
        [XmlIgnore()]
        [EdmRelationshipNavigationPropertyAttribute("W7CallerIDModel", "FK_Caller", "caller")]
        public caller caller {
            get {
                // Returns Value of the FK_Caller reference, which is null when no related caller
                // is loaded or attached; assigning it replaces this log's link.
                return ((IEntityWithRelationships)(this)).RelationshipManager.GetRelatedReference<caller>("W7CallerIDModel.FK_Caller", "caller").Value;
            }
            set {
                ((IEntityWithRelationships)(this)).RelationshipManager.GetRelatedReference<caller>("W7CallerIDModel.FK_Caller", "caller").Value = value;
            }
        }
        
        [DataMemberAttribute()]
        [BrowsableAttribute(false)]
        public EntityReference<caller> callerReference {
            get {
                return ((IEntityWithRelationships)(this)).RelationshipManager.GetRelatedReference<caller>("W7CallerIDModel.FK_Caller", "caller");
            }
            set {
                // A null reference is ignored; a non-null one is attached as this log's caller
                // end, as when a deserialized reference is restored.
                if ((value != null)) {
                    ((IEntityWithRelationships)(this)).RelationshipManager.InitializeRelatedReference<caller>("W7CallerIDModel.FK_Caller", "caller", value);
                }
            }
        }
    }
}
