/*
 * Stores arrays of objects as XML files in a Configurations folder and rebuilds them by
 * reflection. Each object becomes one element named after its type, with one attribute per public
 * field and property, all under a root element of the same name. CreateXML and ReadXML pair up for
 * BaseLinqXml subclasses, whose XElement constructor fills matching members itself. Create and
 * Read work with any type: LinqXmlFactory passes the converted attribute values to a constructor
 * of that type. Text is converted back with Convert.ChangeType, so member types must support that
 * conversion.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using System.Reflection;
using System.IO;

namespace MelmeTia
{
    public class XmlHelper
    {
        public static void CreateXML<T>(T[] tArray) where T:BaseLinqXml {
            // The file is named after the type, so each type has one file, and ReadXML opens it by
            // the same rule.
            String filePath = Path.Combine(Environment.CurrentDirectory, "Configurations", $"{typeof(T).Name}.xml");
            FieldInfo[] fieldArr = typeof(T).GetFields();
            PropertyInfo[] propertyArr = typeof(T).GetProperties();

            // Items are written in ascending hash-code order, not in array order.
            var orderedItems = from x in tArray
                                    orderby x.GetHashCode() ascending
                                    select x;

            var xeleList = new List<XElement>();
            foreach (var item in orderedItems)
            {
                // A null member is written as an empty attribute rather than left out.
                var attrFields =
                    from field in fieldArr
                    select new XAttribute(field.Name, field.GetValue(item) ?? "");

                var attrProperties =
                    from property in propertyArr
                    select new XAttribute(property.Name, property.GetValue(item) ?? "");

                var xele = new XElement(
                    typeof(T).Name,
                    attrFields,
                    attrProperties
                );

                xeleList.Add(xele);
            }
            var xmlRoot = new XElement(typeof(T).Name, xeleList);
            // Creates the folder if it is missing; Save replaces any existing file.
            Directory.CreateDirectory(Path.GetDirectoryName(filePath));
            xmlRoot.Save(filePath);
        }

        public static T[] ReadXML<T>() where T:BaseLinqXml
        {
            String filePath = Path.Combine(Environment.CurrentDirectory, "Configurations", $"{typeof(T).Name}.xml");


            XElement xele = XElement.Load(filePath);
            var resultAry = new List<T>();
            foreach (var e in xele.Elements())
            {
                // T needs its own public constructor taking an XElement, because constructors are
                // not inherited; such a constructor can pass the element on to the BaseLinqXml
                // one.
                var obj = Activator.CreateInstance(typeof(T), e) as T;
                resultAry.Add(obj);
            }
            return resultAry.ToArray();
        }

        public class BaseLinqXml
        {
            public BaseLinqXml(XElement xele)
            {
                // The element name must equal the runtime type name, so an element written for one
                // subclass cannot fill another.
                if (xele.Name != GetType().Name) throw new ArgumentException();

                // Each attribute is matched by name against fields and then against properties.
                // Attributes with no matching member are ignored, and members with no attribute
                // keep their defaults.
                foreach (var attr in xele.Attributes())
                {
                    //檢察fields
                    for (int i = 0; i < GetType().GetFields().Length; i++)
                    {
                        var field = GetType().GetFields()[i];
                        if (field.Name == attr.Name)
                        {

                            var value = Convert.ChangeType(attr.Value, field.FieldType);
                            field.SetValue(this, value);

                        }
                    }
                    //檢察properties
                    for (int i = 0; i < GetType().GetProperties().Length; i++)
                    {
                        var property = GetType().GetProperties()[i];

                        if (property.Name == attr.Name)
                        {
                            // Read-only properties are skipped, so get-only values that CreateXML
                            // wrote are not restored.
                            if (!property.CanWrite) continue;

                            var value = Convert.ChangeType(attr.Value, property.PropertyType);
                            property.SetValue(this, value);
                        }
                    }
                }

            }

           /// <summary>
           /// Lets subclasses be constructed without an element.
           /// </summary>
           protected BaseLinqXml() { }
        }

        public class LinqXmlFactory
        {
            /// <summary>
            /// Unlike the BaseLinqXml constructor, this sets no members; it collects the converted
            /// values in the order the attributes appear.
            /// </summary>
            public T GetInstance<T>(XElement xele)
            {
                if (xele.Name != typeof(T).Name) throw new ArgumentException();

                var attrValueAry = new List<object>();
                foreach (var attr in xele.Attributes())
                {
                    //檢察fields
                    for (int i = 0; i < typeof(T).GetFields().Length; i++)
                    {
                        var field = typeof(T).GetFields()[i];
                        if (field.Name == attr.Name)
                        {

                            var value = Convert.ChangeType(attr.Value, field.FieldType);
                            attrValueAry.Add(value);
                        }
                    }
                    //檢察properties
                    for (int i = 0; i < typeof(T).GetProperties().Length; i++)
                    {
                        var property = typeof(T).GetProperties()[i];

                        if (property.Name == attr.Name)
                        {
                            if (!property.CanWrite) continue;

                            var value = Convert.ChangeType(attr.Value, property.PropertyType);
                            attrValueAry.Add(value);
                        }
                    }
                }

                // The collected values must match a constructor of T by count and type, in that
                // order, or Activator throws MissingMethodException. A file written by Create
                // lists fields before properties, and a field or property with no attribute adds
                // no value.
                return (T)Activator.CreateInstance(typeof(T), attrValueAry.ToArray());
            }


        }

        /// <summary>
        /// Produces the same output as CreateXML, but for any type and any sequence; the file is
        /// still named after T.
        /// </summary>
        public static void Create<T>(IEnumerable<T> tArray)
        {
            string filePath = Path.Combine(Environment.CurrentDirectory, "Configurations", $"{typeof(T).Name}.xml");
            FieldInfo[] fieldArr = typeof(T).GetFields();
            PropertyInfo[] propertyArr = typeof(T).GetProperties();

            var orderedItems = from x in tArray
                                    orderby x.GetHashCode() ascending
                                    select x;

            var xeleList = new List<XElement>();
            foreach (var item in orderedItems)
            {
                var attrFields =
                    from field in fieldArr
                    select new XAttribute(field.Name, field.GetValue(item) ?? "");

                var attrProperties =
                    from property in propertyArr
                    select new XAttribute(property.Name, property.GetValue(item) ?? "");

                var xele = new XElement(
                    typeof(T).Name,
                    attrFields,
                    attrProperties
                );

                xeleList.Add(xele);
            }
            var xmlRoot = new XElement(typeof(T).Name, xeleList);
            Directory.CreateDirectory(Path.GetDirectoryName(filePath));
            xmlRoot.Save(filePath);
        }

        public static T[] Read<T>(String filename)
        {
            LinqXmlFactory fac = new LinqXmlFactory();

            // The caller picks the file, but element names must still equal T's name, or
            // GetInstance throws ArgumentException.
            string filePath = Path.Combine(Environment.CurrentDirectory, "Configurations", $"{filename}.xml");

            XElement xele = XElement.Load(filePath);
            var resultAry = new List<T>();
            foreach (var e in xele.Elements())
            {
                T obj = fac.GetInstance<T>(e);
                resultAry.Add(obj);
            }
            return resultAry.ToArray();
        }
    }
}
