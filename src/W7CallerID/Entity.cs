/*
 * Defines three Entity Framework entity classes (modem, receiver and setting), each mapped to the
 * W7CallerIDModel conceptual model, plus two extension helpers. Each entity keeps its values in
 * private fields and sends every property write through ReportPropertyChanging,
 * StructuralObject.SetValidValue and ReportPropertyChanged, so an attached ObjectContext is told
 * before and after each change. The static Create methods fill only the non-nullable properties,
 * and the nullable ones stay null until set. NextId computes a next key from a query's current
 * maximum. DatabaseIndex turns a dash-separated hex string into another dash-grouped hex string,
 * or into an empty string on any failure.
 */
using System;
using System.Data.Entity.Core.Objects.DataClasses;
using System.Data.Entity.Core.Objects;
using System.Linq;
using System.Runtime.Serialization;

namespace W7CallerID
{
    /// <summary>
    /// 没有元数据文档可用。
    /// </summary>
    [EdmEntityTypeAttribute(NamespaceName="W7CallerIDModel", Name="modem")]
    [Serializable()]
    [DataContractAttribute(IsReference=true)]
    public class modem : EntityObject
    {
        /// <summary>
        /// 创建新的 modem 对象。
        /// </summary>
        /// <param name="name">name 属性的初始值。</param>
        /// <param name="port">port 属性的初始值。</param>
        /// <param name="baudRate">BaudRate 属性的初始值。</param>
        /// <param name="isActive">IsActive 属性的初始值。</param>
        public static modem Createmodem(global::System.String name, global::System.String port, global::System.Int32 baudRate, global::System.Boolean isActive)
        {
            // Values go through the setters rather than the fields, so each one passes the same
            // null check as any later assignment; initString and speech are not set and stay null.
            modem modem = new modem();
            modem.name = name;
            modem.port = port;
            modem.BaudRate = baudRate;
            modem.IsActive = isActive;
            return modem;
        }
        /// <summary>
        /// 没有元数据文档可用。
        /// </summary>
        [EdmScalarPropertyAttribute(EntityKeyProperty=false, IsNullable=false)]
        [DataMemberAttribute()]
        public global::System.String name
        {
            get
            {
                return _name;
            }
            set
            {
                ReportPropertyChanging("name");
                // Passing false marks the string as non-nullable, matching IsNullable=false on the
                // attribute, so assigning null throws instead of storing it.
                _name = StructuralObject.SetValidValue(value, false);
                ReportPropertyChanged("name");
            }
        }
        private global::System.String _name;
    
        /// <summary>
        /// 没有元数据文档可用。
        /// </summary>
        [EdmScalarPropertyAttribute(EntityKeyProperty=true, IsNullable=false)]
        [DataMemberAttribute()]
        public global::System.String port
        {
            get
            {
                return _port;
            }
            set
            {
                // port is the entity key, so unlike the non-key setters this one reports a change
                // only when the new string differs; assigning the same value does nothing.
                if (_port != value)
                {
                    ReportPropertyChanging("port");
                    _port = StructuralObject.SetValidValue(value, false);
                    ReportPropertyChanged("port");
                }
            }
        }
        private global::System.String _port;
        
        /// <summary>
        /// 没有元数据文档可用。
        /// </summary>
        [EdmScalarPropertyAttribute(EntityKeyProperty=false, IsNullable=false)]
        [DataMemberAttribute()]
        public global::System.Int32 BaudRate
        {
            get
            {
                return _BaudRate;
            }
            set
            {
                ReportPropertyChanging("BaudRate");
                // The Int32 overload takes no nullable flag because a value type cannot hold null.
                _BaudRate = StructuralObject.SetValidValue(value);
                ReportPropertyChanged("BaudRate");
            }
        }
        private global::System.Int32 _BaudRate;
    
        /// <summary>
        /// 没有元数据文档可用。
        /// </summary>
        [EdmScalarPropertyAttribute(EntityKeyProperty=false, IsNullable=false)]
        [DataMemberAttribute()]
        public global::System.Boolean IsActive
        {
            get
            {
                return _IsActive;
            }
            set
            {
                ReportPropertyChanging("IsActive");
                _IsActive = StructuralObject.SetValidValue(value);
                ReportPropertyChanged("IsActive");
            }
        }
        private global::System.Boolean _IsActive;
    
        /// <summary>
        /// 没有元数据文档可用。
        /// </summary>
        [EdmScalarPropertyAttribute(EntityKeyProperty=false, IsNullable=true)]
        [DataMemberAttribute()]
        public global::System.String initString
        {
            get
            {
                return _initString;
            }
            set
            {
                ReportPropertyChanging("initString");
                // Passing true allows null here, matching IsNullable=true, so a modem with no init
                // string stores null.
                _initString = StructuralObject.SetValidValue(value, true);
                ReportPropertyChanged("initString");
            }
        }
        private global::System.String _initString;
    
        /// <summary>
        /// 没有元数据文档可用。
        /// </summary>
        [EdmScalarPropertyAttribute(EntityKeyProperty=false, IsNullable=true)]
        [DataMemberAttribute()]
        public Nullable<global::System.Boolean> speech
        {
            get
            {
                return _speech;
            }
            set
            {
                ReportPropertyChanging("speech");
                // speech is a nullable Boolean, so null is kept as a third state alongside true
                // and false.
                _speech = StructuralObject.SetValidValue(value);
                ReportPropertyChanged("speech");
            }
        }
        private Nullable<global::System.Boolean> _speech;
    }
    
    /// <summary>
    /// 没有元数据文档可用。
    /// </summary>
    [EdmEntityTypeAttribute(NamespaceName="W7CallerIDModel", Name="receiver")]
    [Serializable()]
    [DataContractAttribute(IsReference=true)]
    public class receiver : EntityObject
    {
        /// <summary>
        /// 创建新的 receiver 对象。
        /// </summary>
        /// <param name="name">name 属性的初始值。</param>
        /// <param name="port">port 属性的初始值。</param>
        /// <param name="isActive">IsActive 属性的初始值。</param>
        public static receiver Createreceiver(global::System.String name, global::System.Int32 port, global::System.Boolean isActive)
        {
            // Sets all three receiver properties through their setters, so a null name throws here
            // rather than at save time.
            receiver receiver = new receiver();
            receiver.name = name;
            receiver.port = port;
            receiver.IsActive = isActive;
            return receiver;
        }
        /// <summary>
        /// 没有元数据文档可用。
        /// </summary>
        [EdmScalarPropertyAttribute(EntityKeyProperty=true, IsNullable=false)]
        [DataMemberAttribute()]
        public global::System.String name
        {
            get
            {
                return _name;
            }
            set
            {
                // name is the key of receiver, so the change is reported only when the value
                // actually differs.
                if (_name != value)
                {
                    ReportPropertyChanging("name");
                    _name = StructuralObject.SetValidValue(value, false);
                    ReportPropertyChanged("name");
                }
            }
        }
        private global::System.String _name;
        
        /// <summary>
        /// 没有元数据文档可用。
        /// </summary>
        [EdmScalarPropertyAttribute(EntityKeyProperty=false, IsNullable=false)]
        [DataMemberAttribute()]
        public global::System.Int32 port
        {
            get
            {
                return _port;
            }
            set
            {
                // Here port is an Int32 and not the key, so every assignment reports a change,
                // even one that repeats the current number.
                ReportPropertyChanging("port");
                _port = StructuralObject.SetValidValue(value);
                ReportPropertyChanged("port");
            }
        }
        private global::System.Int32 _port;
    
        /// <summary>
        /// 没有元数据文档可用。
        /// </summary>
        [EdmScalarPropertyAttribute(EntityKeyProperty=false, IsNullable=false)]
        [DataMemberAttribute()]
        public global::System.Boolean IsActive
        {
            get
            {
                return _IsActive;
            }
            set
            {
                ReportPropertyChanging("IsActive");
                _IsActive = StructuralObject.SetValidValue(value);
                ReportPropertyChanged("IsActive");
            }
        }
        private global::System.Boolean _IsActive;
    }
    
    /// <summary>
    /// 没有元数据文档可用。
    /// </summary>
    [EdmEntityTypeAttribute(NamespaceName="W7CallerIDModel", Name="setting")]
    [Serializable()]
    [DataContractAttribute(IsReference=true)]
    public class setting : EntityObject
    {
        /// <summary>
        /// 创建新的 setting 对象。
        /// </summary>
        /// <param name="account">account 属性的初始值。</param>
        /// <param name="activedate">activedate 属性的初始值。</param>
        /// <param name="guid">guid 属性的初始值。</param>
        /// <param name="hash">hash 属性的初始值。</param>
        public static setting Createsetting(global::System.String account, global::System.DateTime activedate, global::System.Guid guid, global::System.String hash)
        {
            // key is nullable and not set here, so a new setting has a null key until it is
            // assigned; account and hash must be non-null or their setters throw.
            setting setting = new setting();
            setting.account = account;
            setting.activedate = activedate;
            setting.guid = guid;
            setting.hash = hash;
            return setting;
        }
        /// <summary>
        /// 没有元数据文档可用。
        /// </summary>
        [EdmScalarPropertyAttribute(EntityKeyProperty=true, IsNullable=false)]
        [DataMemberAttribute()]
        public global::System.String account
        {
            get
            {
                return _account;
            }
            set
            {
                // account is the entity key, so the change is reported only when the string
                // actually differs.
                if (_account != value)
                {
                    ReportPropertyChanging("account");
                    _account = StructuralObject.SetValidValue(value, false);
                    ReportPropertyChanged("account");
                }
            }
        }
        private global::System.String _account;
        
        /// <summary>
        /// 没有元数据文档可用。
        /// </summary>
        [EdmScalarPropertyAttribute(EntityKeyProperty=false, IsNullable=true)]
        [DataMemberAttribute()]
        public global::System.String key
        {
            get
            {
                return _key;
            }
            set
            {
                ReportPropertyChanging("key");
                // Passing true allows key to be null, matching IsNullable=true.
                _key = StructuralObject.SetValidValue(value, true);
                ReportPropertyChanged("key");
            }
        }
        private global::System.String _key;
    
        /// <summary>
        /// 没有元数据文档可用。
        /// </summary>
        [EdmScalarPropertyAttribute(EntityKeyProperty=false, IsNullable=false)]
        [DataMemberAttribute()]
        public global::System.DateTime activedate
        {
            get
            {
                return _activedate;
            }
            set
            {
                ReportPropertyChanging("activedate");
                // The DateTime is stored exactly as given, including its Kind, since no conversion
                // happens here.
                _activedate = StructuralObject.SetValidValue(value);
                ReportPropertyChanged("activedate");
            }
        }
        private global::System.DateTime _activedate;
    
        /// <summary>
        /// 没有元数据文档可用。
        /// </summary>
        [EdmScalarPropertyAttribute(EntityKeyProperty=false, IsNullable=false)]
        [DataMemberAttribute()]
        public global::System.Guid guid
        {
            get
            {
                return _guid;
            }
            set
            {
                ReportPropertyChanging("guid");
                _guid = StructuralObject.SetValidValue(value);
                ReportPropertyChanged("guid");
            }
        }
        private global::System.Guid _guid;
    
        /// <summary>
        /// 没有元数据文档可用。
        /// </summary>
        [EdmScalarPropertyAttribute(EntityKeyProperty=false, IsNullable=false)]
        [DataMemberAttribute()]
        public global::System.String hash
        {
            get
            {
                return _hash;
            }
            set
            {
                ReportPropertyChanging("hash");
                // Passing false makes hash non-nullable, so a null hash throws.
                _hash = StructuralObject.SetValidValue(value, false);
                ReportPropertyChanged("hash");
            }
        }
        private global::System.String _hash;
    }

    /// <summary>
    /// 扩展方法
    /// </summary>
    public static class ExtensionMethods
    {
        /// <summary>
        /// 返回查询中指定列的下一个值（整数列取最大值加一）
        /// </summary>
        /// <typeparam name="TSource">查询类型</typeparam>
        /// <typeparam name="TResult">选择的列</typeparam>
        /// <param name="table">查询</param>
        /// <param name="selector">查询选择器</param>
        public static TResult NextId<TSource, TResult>(this ObjectQuery<TSource> table, System.Linq.Expressions.Expression<Func<TSource, TResult>> selector) where TSource : class
        {
            // Any is checked first because Max over an empty sequence of a non-nullable type
            // throws. An empty query instead yields default(TResult), for example 0 for int. Both
            // Any and Max run as separate queries against the source.
            var id = table.Any() ? table.Max(selector) : default(TResult);
            // Only results that box to an int are incremented, going through object because a
            // generic TResult cannot be added to directly. A maximum of 7 gives 8, and an empty
            // table gives 0 + 1 = 1. Any other type, such as long or string, returns the maximum
            // itself, or its default when the table is empty.
            if (id is int)
                id = (TResult)(object)((int)(object)id + 1);
            return id;
        }

        /// <summary>
        /// 根据MAC获取数据库序号
        /// </summary>
        public static string DatabaseIndex(this string mac)
        {
            // The whole computation sits in one try block. Any exception, such as null input, a
            // piece that is not hex, or an index past the end of a string, yields an empty string
            // instead of propagating.
            try
            {
                string tempStr = "#(*FODF5E2@($#@$@!##%@_!@$17AEO_+ O";
                // Reads the two-character pieces at positions 0, 2 and 5 as hexadecimal numbers
                // and adds them. Twice that sum is where a 12-character slice of tempStr starts,
                // so it must leave at least 12 characters after it or Substring throws.
                int offset = Convert.ToInt32(mac.Substring(0, 2), 16) + Convert.ToInt32(mac.Substring(2, 2), 16) + Convert.ToInt32(mac.Substring(5, 2), 16);
                string tempStr1 = tempStr.Substring(offset * 2, 12);
                // The slice is parsed as a hex number; AllowHexSpecifier takes bare digits without
                // a 0x prefix and fails on any other character, which ends in the catch.
                long tempLong1 = Int64.Parse(tempStr1, System.Globalization.NumberStyles.AllowHexSpecifier);
                // Dashes are removed so the whole input parses as one 64-bit hex number; more than
                // 16 hex digits overflow Int64 and also end in the catch.
                mac = mac.Replace("-", "");
                long tempLong = Int64.Parse(mac, System.Globalization.NumberStyles.AllowHexSpecifier);
                // Two XOR masks are applied in turn, the fixed constant and then the number parsed
                // from the slice; since XOR is associative and commutative, their order does not
                // change the result.
                tempLong ^= 0x4245706CE0;
                tempLong ^= tempLong1;
                // The "X" format gives uppercase hex with no leading zeros, so the output length
                // varies with the value.
                string tempStr2 = tempLong.ToString("X");
                // Inserts a dash at each position with at least two characters before it and an
                // even, nonzero count after it, which groups pairs from the right. For example,
                // ABCDEF becomes AB-CD-EF, and the odd-length ABCDE becomes ABC-DE.
                tempStr2 = System.Text.RegularExpressions.Regex.Replace(tempStr2, @"(?<=.{2})(?=(?:.{2})+$)", "-");
                return tempStr2;
            }
            catch
            { return string.Empty; }
        }
    }
}
