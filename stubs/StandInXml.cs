// Stand-in support, not a store's code: reads a store stand-in's XML data file into its record
// classes. An attribute sets the scalar property of its name, a child element sets the object
// property of its name, and the children of an element named after a list property become its items.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Configuration;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Web.Hosting;
using System.Xml.Linq;

internal static class StandInXml
{
    private static readonly object loadLock = new object();

    // The store's data, loaded on first use from the file named by the appSettings key.
    public static T LoadOnce<T>(ref T data, string key, Action<string> load) where T : class
    {
        lock (loadLock)
        {
            if (data == null) load(ConfiguredPath(key));
            return data;
        }
    }

    // The data file named by the appSettings key, relative to the site folder.
    private static string ConfiguredPath(string key)
    {
        string root = HostingEnvironment.ApplicationPhysicalPath ?? AppDomain.CurrentDomain.BaseDirectory;
        string file = ConfigurationManager.AppSettings[key];
        if (string.IsNullOrEmpty(file))
            throw new ConfigurationErrorsException("The appSettings value " + key + " is not set.");
        return Path.Combine(root, file);
    }

    public static T Read<T>(string path)
    {
        return (T)Read(typeof(T), XElement.Load(path));
    }

    private static object Read(Type type, XElement element)
    {
        object record = Activator.CreateInstance(type);
        foreach (XAttribute attribute in element.Attributes())
        {
            PropertyInfo property = Property(type, attribute.Name.LocalName);
            property.SetValue(record, Parse(attribute.Value, property.PropertyType));
        }
        foreach (XElement child in element.Elements())
        {
            PropertyInfo property = Property(type, child.Name.LocalName);
            Type itemType = ItemType(property.PropertyType);
            if (itemType == null)
            {
                property.SetValue(record, Read(property.PropertyType, child));
                continue;
            }
            IList list = (IList)property.GetValue(record);
            foreach (XElement item in child.Elements())
                list.Add(Read(itemType, item));
        }
        return record;
    }

    private static PropertyInfo Property(Type type, string name)
    {
        PropertyInfo property = type.GetProperty(name);
        if (property == null)
            throw new InvalidDataException(type.Name + " has no property " + name + ".");
        return property;
    }

    private static Type ItemType(Type type)
    {
        if (type == typeof(string)) return null;
        Type list = type.GetInterfaces().FirstOrDefault(i => i.IsGenericType && i.GetGenericTypeDefinition() == typeof(IList<>));
        return list == null ? null : list.GetGenericArguments()[0];
    }

    private static object Parse(string value, Type type)
    {
        if (type.IsEnum) return Enum.Parse(type, value, true);
        MethodInfo fromDecimal = type.GetMethod("op_Implicit", new[] { typeof(decimal) });
        if (fromDecimal != null)
            return fromDecimal.Invoke(null, new object[] { decimal.Parse(value, CultureInfo.InvariantCulture) });
        return Convert.ChangeType(value, type, CultureInfo.InvariantCulture);
    }
}
