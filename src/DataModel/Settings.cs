/*
 * Defines the setting kinds a policy holds and the catalogue that creates them. A setting's state
 * and value are linked: storing a value or changing a list turns an unconfigured setting into
 * Allowed, and setting State to NotConfigured resets the value. ReadValue and WriteValue move the
 * value to and from the XML element that Scope writes. ReadValue bypasses the value setters, so
 * reading never changes the state.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;

namespace Obrotro.GroupPolicy.DataModel
{
    public enum SettingState
    {
        NotConfigured,
        Allowed,
        Prohibited
    }

    public enum AudioQuality
    {
        Low,
        Medium,
        High
    }

    /// <summary>
    /// A setting of the catalogue. NotConfigured means unconfigured and clears the value; storing
    /// a value configures the setting.
    /// </summary>
    public abstract class Setting : ICloneable
    {
        private SettingState _state;

        protected Setting(String name, String[] versions)
        {
            Name = name;
            Versions = versions;
        }

        public String Name { get; }

        public SettingState State
        {
            get { return _state; }
            set
            {
                // Allowed and Prohibited leave the value as it is; only NotConfigured clears it.
                _state = value;
                if (value == SettingState.NotConfigured)
                {
                    Reset();
                }
            }
        }

        internal String[] Versions { get; }

        protected void Configure()
        {
            // A state already chosen is kept: changing a Prohibited setting's value leaves it
            // Prohibited, and only NotConfigured becomes Allowed.
            if (_state == SettingState.NotConfigured)
            {
                _state = SettingState.Allowed;
            }
        }

        protected virtual void Reset()
        {
        }

        internal virtual void ReadValue(XElement element)
        {
        }

        internal virtual void WriteValue(XElement element)
        {
        }

        public virtual Object Clone()
        {
            // A shallow copy would share any collection a subclass holds, which is why
            // MultiStringSetting overrides this method.
            return MemberwiseClone();
        }
    }

    /// <summary>
    /// A setting that is only allowed or prohibited.
    /// </summary>
    public class BooleanSetting : Setting
    {
        public BooleanSetting(String name, params String[] versions) : base(name, versions)
        {
        }
    }

    /// <summary>
    /// A setting holding one value of type T, stored in the XML as the element's text.
    /// </summary>
    public class ValueSetting<T> : Setting
    {
        private T _value;

        public ValueSetting(String name, params String[] versions) : base(name, versions)
        {
        }

        public T Value
        {
            get { return _value; }
            set
            {
                _value = value;
                Configure();
            }
        }

        protected override void Reset()
        {
            _value = default(T);
        }

        internal override void ReadValue(XElement element)
        {
            // The element's text goes through the converter that Container.EnumerationMap gives
            // for T, with the invariant culture, and is stored in the field without calling
            // Configure.
            _value = (T)Container.EnumerationMap.GetConverter(typeof(T)).ConvertFromInvariantString(element.Value);
        }

        internal override void WriteValue(XElement element)
        {
            // XElement.Value rejects null, so a null conversion result is stored as empty text.
            element.Value = Container.EnumerationMap.GetConverter(typeof(T)).ConvertToInvariantString(_value) ?? String.Empty;
        }
    }

    /// <summary>
    /// A setting holding a list of strings; changing the list configures the setting.
    /// </summary>
    public class MultiStringSetting : Setting
    {
        private readonly ObservableCollection<String> _values = new ObservableCollection<String>();
        /// <summary>
        /// Set while the class itself changes the list, so clearing on reset and filling on read do
        /// not switch the state to Allowed.
        /// </summary>
        private Boolean _resetting;

        public MultiStringSetting(String name, params String[] versions) : base(name, versions)
        {
            _values.CollectionChanged += (sender, e) =>
            {
                if (!_resetting)
                {
                    Configure();
                }
            };
        }

        public Collection<String> Values
        {
            get { return _values; }
            set
            {
                // The items are copied before Clear so that a setting can be assigned its own list
                // without losing it.
                var items = value.ToList();
                _values.Clear();
                items.ForEach(_values.Add);
                // The explicit Configure makes any assignment configure the setting, even one that
                // adds no items.
                Configure();
            }
        }

        protected override void Reset()
        {
            _resetting = true;
            _values.Clear();
            _resetting = false;
        }

        internal override void ReadValue(XElement element)
        {
            _resetting = true;
            // Values are appended, not substituted; Load reads into a newly created setting, so
            // the list starts empty there.
            element.Elements("Value").Select(e => e.Value).ToList().ForEach(_values.Add);
            _resetting = false;
        }

        internal override void WriteValue(XElement element)
        {
            element.Add(_values.Select(v => new XElement("Value", v)));
        }

        public override Object Clone()
        {
            // The new instance gets its own list and change handler. Assigning Values configures
            // it, and assigning State afterwards restores the original state, clearing the list if
            // that state was NotConfigured.
            var copy = new MultiStringSetting(Name, Versions);
            copy.Values = Values;
            copy.State = State;
            return copy;
        }
    }

    /// <summary>
    /// The settings a policy holds, one of each kind, each naming the versions it belongs to.
    /// </summary>
    public static class SettingCatalogue
    {
        private static readonly Func<Setting>[] Entries =
        {
            () => new BooleanSetting("ClipboardRedirection", "AD", "XD", "XA"),
            () => new ValueSetting<Int32>("IdleTimeout", "AD", "XD", "XA"),
            () => new ValueSetting<String>("LogonBanner", "AD", "XD", "XA"),
            () => new ValueSetting<AudioQuality>("AudioQuality", "AD", "XD", "XA"),
            () => new MultiStringSetting("TrustedServers", "AD", "XD", "XA"),
            () => new ValueSetting<Int32>("RegistrationPort", "XD"),
        };

        public static IEnumerable<Setting> Create(VersionToken versions)
        {
            // The factories run anew on each call, so no two policies share a setting instance.
            // For example, a token whose S part is XA leaves out RegistrationPort, which lists
            // only XD.
            return Entries.Select(e => e()).Where(s => versions.CoversSetting(s.Versions));
        }
    }
}
