/*
 * Exposes a PowerShell note property whose value is never stored but read and written through
 * delegates. The delegates are either given directly or built from a component-model property
 * descriptor bound to one item. Without a setter the property is read-only: IsSettable reports
 * false and assignment throws.
 */
using System;
using System.Management.Automation;
using System.Text;
using System.ComponentModel;

namespace Obrotro.GroupPolicy.PsProvider
{
    public class ActionProperty<T> : PSNoteProperty
    {
        readonly Func<T> _getter;
        readonly Action<T> _setter;

        public ActionProperty(string name, Func<T> getter, Action<T> setter) : base(name, null)
        {
            _getter = getter;
            _setter = setter;
        }

        public ActionProperty(PropertyDescriptor descriptor, object item) : base(descriptor.Name, null)
        {
            _getter = () => (T)descriptor.GetValue(item);

            // A read-only descriptor leaves _setter null, which is what IsSettable and the Value
            // setter test.
            if (!descriptor.IsReadOnly)
            {
                _setter = delegate (T o) { descriptor.SetValue(item, o); };
            }
        }

        public override object Value
        {
            get { return _getter(); }
            set
            {
                if (_setter == null)
                {
                    throw new InvalidOperationException();
                }
                _setter(Utilities.Convert<T>(value));
            }
        }
        public override String TypeNameOfValue { get { return typeof(T).FullName; } }
        public override Boolean IsGettable { get { return _getter != null; } }
        public override Boolean IsSettable { get { return _setter != null; } }
        public override PSMemberTypes MemberType { get { return PSMemberTypes.CodeProperty; } }

        /// <summary>
        /// The copy shares the same delegates, so it reads and writes the same underlying item.
        /// </summary>
        public override PSMemberInfo Copy()
        {
            return new ActionProperty<T>(Name, _getter, _setter);
        }

        /// <summary>
        /// Calls the getter. For T int, name Count and value 3 this gives "System.Int32 Count=3".
        /// </summary>
        public override string ToString()
        {
            StringBuilder sb = new StringBuilder();
            sb.Append(TypeNameOfValue);
            sb.Append(" ");
            sb.Append(Name);
            sb.Append("=");
            sb.Append(Value);
            return sb.ToString();
        }
    }
}
