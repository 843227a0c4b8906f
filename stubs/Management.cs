// Stand-in for WMI, which does not run on Mono: the agent SDK's WMI helper and its extensions, and a
// System.Management ManagementObject holding one instance's properties. The instances of a WMI
// class come from <WmiClass>.txt of the stand-in machine (the layout of wmic's list format).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Management;
using Torritix.GalveVex.Stubs;

namespace System.Management
{
    public class ManagementObject : IDisposable
    {
        private readonly Dictionary<string, object> _properties = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        public object this[string propertyName]
        {
            get => _properties.TryGetValue(propertyName, out var value) ? value : null;
            set => _properties[propertyName] = value;
        }

        public void Dispose()
        {
        }
    }
}

namespace Torritix.GalveVex.Sdk.Common
{
    public class DisposableEnumerable<T> : IEnumerable<T>, IDisposable where T : IDisposable
    {
        private readonly List<T> _items;

        public DisposableEnumerable(IEnumerable<T> items)
        {
            _items = items.ToList();
        }

        public IEnumerator<T> GetEnumerator() => _items.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        public void Dispose()
        {
            _items.ForEach(item => item.Dispose());
        }
    }
}

namespace Torritix.GalveVex.Sdk.Common.Utilities.Helpers
{
    public class SmarterWmiHelper
    {
        private readonly string _wmiClass;

        public SmarterWmiHelper(string wmiClass)
        {
            _wmiClass = wmiClass;
        }

        /// <summary>
        /// The class's instances, or null when the query fails.
        /// </summary>
        public DisposableEnumerable<ManagementObject> Get()
        {
            var instances = StubMachine.ReadInstances(_wmiClass + ".txt");
            return instances == null ? null : new DisposableEnumerable<ManagementObject>(instances.Select(properties =>
            {
                var managementObject = new ManagementObject();
                foreach (var property in properties)
                {
                    managementObject[property.Key] = property.Value;
                }

                return managementObject;
            }));
        }
    }
}

namespace Torritix.GalveVex.Sdk.Common.Utilities.Extensions
{
    public static class ManagementExtensions
    {
        /// <summary>
        /// The property converted to T, else the default (absent, empty or unconvertible).
        /// </summary>
        public static T GetValueOrDefault<T>(this ManagementObject managementObject, string propertyName, T defaultValue)
        {
            try
            {
                var value = managementObject[propertyName];
                return value == null || value as string == string.Empty ? defaultValue : (T)Convert.ChangeType(value, typeof(T), CultureInfo.InvariantCulture);
            }
            catch (Exception ex) when (ex is FormatException || ex is InvalidCastException || ex is OverflowException)
            {
                return defaultValue;
            }
        }

        /// <summary>
        /// A CIM datetime (yyyyMMddHHmmss.ffffff+UUU, UUU the minutes east of UTC) as a UTC DateTime;
        /// default when empty or unparsable.
        /// </summary>
        public static DateTime ConvertToUtcDateTime(this string cimDateTime)
        {
            if (cimDateTime == null || cimDateTime.Length != 25
                || !DateTime.TryParseExact(cimDateTime.Substring(0, 21), "yyyyMMddHHmmss.ffffff", CultureInfo.InvariantCulture, DateTimeStyles.None, out var local)
                || !int.TryParse(cimDateTime.Substring(21), NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out var minutesEast))
            {
                return default;
            }

            return DateTime.SpecifyKind(local.AddMinutes(-minutesEast), DateTimeKind.Utc);
        }
    }
}
