/*
 * Deep-copies an object graph by reflection. DeepCopy rejects a null root and hands off to
 * Process, which recurses through the graph: value types and strings come back as they are, arrays
 * are rebuilt element by element, and each class instance is recreated with every instance field
 * copied recursively.
 */
using System;
using System.Reflection;
 
public class Cloner
{
    public static T DeepCopy<T>(T obj)
    {
        if (obj == null)
        {
            throw new ArgumentNullException("Object cannot be null");
        }
 
        return (T)Process(obj);
    }
 
    /// <summary>
    /// A null found inside the graph simply stays null; only a null root passed to DeepCopy throws.
    /// </summary>
    private static object Process(object obj)
    {
        if (obj == null)
        {
            return null;
        }
 
        Type t = obj.GetType();
        // A struct comes back as the same boxed value, so any reference fields inside it are
        // shared with the source rather than copied.
        if (t.IsValueType || t == typeof(string))
        {
            return obj;
        }
        else if (t.IsArray)
        {
            Type type_of_element = t.GetElementType();
            Array arrayObj = obj as Array;
            Array retArray = Array.CreateInstance(type_of_element, arrayObj.Length);
 
            for (int i = 0; i < arrayObj.Length; i++)
            {
                retArray.SetValue(Process(arrayObj.GetValue(i)), i);
            }
            return Convert.ChangeType(retArray, obj.GetType());
        }
        else if (t.IsClass)
        {
            // Activator.CreateInstance needs a parameterless constructor, so a class without one
            // makes this call throw.
            object retVal = Activator.CreateInstance(obj.GetType());
            // Walking BaseType with DeclaredOnly also reaches private fields declared in base
            // classes.
            for (Type ct = t; ct != null; ct = ct.BaseType)
            {
                FieldInfo[] fields = ct.GetFields(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly);
                foreach (FieldInfo fi in fields)
                {
                    object fieldValue = fi.GetValue(obj);
                    // Skipped nulls leave the copy holding whatever its constructor assigned to
                    // that field.
                    if (fieldValue == null)
                    {
                        continue;
                    }
 
                    fi.SetValue(retVal, Process(fieldValue));
                }
            }
 
            return retVal;
        }
 
        throw new ArgumentException("Unknown type");
    }
}
