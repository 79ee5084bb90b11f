/*
 * Defines an Entity Framework object context over six entity sets: callers, logs, modems,
 * receivers, settings and emails. It also declares at assembly level the FK_Caller relationship,
 * which links one caller to many logs. Each set property creates its ObjectSet on first read and
 * keeps it in a private field, so later reads on the same context return that set. The AddTo
 * methods put new entities into the matching set, and the entity classes' navigation properties
 * depend on the relationship declared here.
 */
using System.Data.Entity.Core.Metadata.Edm;
using System.Data.Entity.Core.Objects.DataClasses;

[assembly: EdmSchema]
[assembly: EdmRelationship("W7CallerIDModel", "FK_Caller", "caller", RelationshipMultiplicity.One, typeof(W7CallerID.caller), "log", RelationshipMultiplicity.Many, typeof(W7CallerID.log), true)]

namespace W7CallerID {
    using System.Data.Entity.Core.Objects;
    using System.Data.Entity.Core.EntityClient;
    
    
    public class W7CallerIDEntities : ObjectContext {
        
        private ObjectSet<caller> _callers;
        
        private ObjectSet<log> _logs;
        
        private ObjectSet<modem> _modems;
        
        private ObjectSet<receiver> _receivers;
        
        private ObjectSet<setting> _settings;
        
        private ObjectSet<email> _emails;

        /// <summary>
        /// The second argument names the default entity container, so the unqualified set names
        /// given to CreateObjectSet and AddObject are looked up inside W7CallerIDEntities.
        /// </summary>
        public W7CallerIDEntities(string connectionString) : base(connectionString, "W7CallerIDEntities") {
        }

        public ObjectSet<caller> callers {
            get {
                if ((this._callers == null)) {
                    // The name must match an entity set in the container's metadata; a mismatch
                    // shows up on first access of the property rather than at construction.
                    this._callers = this.CreateObjectSet<caller>(@"callers");
                }
                return this._callers;
            }
        }

        public ObjectSet<log> logs {
            get {
                if ((this._logs == null)) {
                    this._logs = this.CreateObjectSet<log>(@"logs");
                }
                return this._logs;
            }
        }
        
        public ObjectSet<modem> modems {
            get {
                if ((this._modems == null)) {
                    this._modems = this.CreateObjectSet<modem>(@"modems");
                }
                return this._modems;
            }
        }
        
        public ObjectSet<receiver> receivers {
            get {
                if ((this._receivers == null)) {
                    this._receivers = this.CreateObjectSet<receiver>(@"receivers");
                }
                return this._receivers;
            }
        }
        
        public ObjectSet<setting> settings {
            get {
                if ((this._settings == null)) {
                    this._settings = this.CreateObjectSet<setting>(@"settings");
                }
                return this._settings;
            }
        }
        
        public ObjectSet<email> emails {
            get {
                if ((this._emails == null)) {
                    this._emails = this.CreateObjectSet<email>(@"emails");
                }
                return this._emails;
            }
        }
        
        /// <summary>
        /// Each AddTo method puts the entity in the Added state under the given set name so the
        /// next SaveChanges inserts it; the string must agree with the one used by the matching set
        /// property.
        /// </summary>
        public void AddTocallers(caller caller) {
            base.AddObject("callers", caller);
        }
        
        public void AddTologs(log log) {
            base.AddObject("logs", log);
        }
        
        public void AddTomodems(modem modem) {
            base.AddObject("modems", modem);
        }
        
        public void AddToreceivers(receiver receiver) {
            base.AddObject("receivers", receiver);
        }
        
        public void AddTosettings(setting setting) {
            base.AddObject("settings", setting);
        }
        
        public void AddToemails(email email) {
            base.AddObject("emails", email);
        }
    }
}
