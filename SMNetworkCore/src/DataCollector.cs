/*
 * Builds delegates that copy values between objects and DataWriter/DataReader streams, one
 * delegate per field or property. The public CreateWriter/CreateReader overloads pick an encoding
 * from the member's exact type: bool, byte, int, long, float, string or Quaternion, then
 * INetworkData's own WriteTo/ReadFrom, and for fields also a List whose elements implement
 * INetworkData; any other type yields null. Accessors come from IL emitted into DynamicMethods,
 * reached through reflection so the generic arguments can be the target's runtime type and the
 * value type. Each accessor captures its target instance, so the delegates it backs act on that
 * one object. A writer and a reader must run in the same member order for a stream to read back
 * what was written.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Reflection.Emit;
using System.Reflection;
using System.Net.Sockets;
using System.Net.NetworkInformation;
using SM_Core;

namespace SM_NetworkCore
{
    /// <summary>
    /// Marker for fields and properties; AllowMultiple is false, so a member carries it at most
    /// once.
    /// </summary>
    [AttributeUsage(AttributeTargets.Field | AttributeTargets.Property, AllowMultiple = false)]
    public class AllowAccessAttribute : Attribute
    {
        public AllowAccessAttribute() : base() { }
    }

    public static class DataCollector
    {
        /// <summary>
        /// Pairs two multicast delegates that GetAccessFor fills: Writer pushes values into a
        /// DataWriter, Reader pulls them back in the same order.
        /// </summary>
        public class DataAccess
        {
            public Action<DataWriter> Writer { get; set; }
            public Action<DataReader> Reader { get; set; }
        }

        static Dictionary<Type, DataAccess> sm_typeDataCache = new Dictionary<Type, DataAccess>();

        /// <summary>
        /// Builds a DataAccess for one object by walking its fields and appending a write handler
        /// and a matching read handler for each field of a supported primitive, string or
        /// Quaternion type. Fields of other types get no handlers.
        /// </summary>
        public static DataAccess GetAccessFor(object target)
        {
            var t = target.GetType();
            // Only non-public instance fields declared on the runtime type itself are visited;
            // public fields and fields inherited from base classes are not included.
            var fields = t.GetFields(BindingFlags.DeclaredOnly | BindingFlags.NonPublic | BindingFlags.Instance);

            DataAccess access = new DataAccess();
            foreach (var fieldInfo in fields)
            {
                Console.WriteLine(fieldInfo.Name);
                // Each matching block adds to Writer and Reader inside the same iteration, and
                // multicast delegates run in the order they were added, so both sides visit fields
                // in one shared sequence. Example: fields bool a then int b make Writer write the
                // bool and then the int, and Reader read a bool and then an int.
                if (fieldInfo.FieldType == typeof(bool))
                {
                    // target is typed object, so this resolves to the FieldInfo overload of
                    // MakeGetter; getter and setter are bound to this target instance.
                    Func<bool> getter = MakeGetter<bool>(target, fieldInfo);
                    Action<bool> setter = MakeSetter<bool>(target, fieldInfo);

                    access.Writer += c => c.Write(getter.Invoke());
                    access.Reader += c => setter.Invoke(c.GetBool());
                }

                if (fieldInfo.FieldType == typeof(byte))
                {
                    Func<byte> getter = MakeGetter<byte>(target, fieldInfo);
                    Action<byte> setter = MakeSetter<byte>(target, fieldInfo);

                    access.Writer += c => c.Write(getter.Invoke());
                    access.Reader += c => setter.Invoke(c.GetByte());
                }

                if (fieldInfo.FieldType == typeof(int))
                {
                    Func<int> getter = MakeGetter<int>(target, fieldInfo);
                    Action<int> setter = MakeSetter<int>(target, fieldInfo);

                    access.Writer += c => c.Write(getter.Invoke());
                    access.Reader += c => setter.Invoke(c.GetInt());
                }

                if (fieldInfo.FieldType == typeof(long))
                {
                    Func<long> getter = MakeGetter<long>(target, fieldInfo);
                    Action<long> setter = MakeSetter<long>(target, fieldInfo);

                    access.Writer += c => c.Write(getter.Invoke());
                    access.Reader += c => setter.Invoke(c.GetLong());
                }

                if (fieldInfo.FieldType == typeof(float))
                {
                    Func<float> getter = MakeGetter<float>(target, fieldInfo);
                    Action<float> setter = MakeSetter<float>(target, fieldInfo);

                    access.Writer += c => c.Write(getter.Invoke());
                    access.Reader += c => setter.Invoke(c.GetFloat());
                }
                if (fieldInfo.FieldType == typeof(string))
                {
                    Func<string> getter = MakeGetter<string>(target, fieldInfo);
                    Action<string> setter = MakeSetter<string>(target, fieldInfo);

                    access.Writer += c => c.Write(getter.Invoke());
                    access.Reader += c => setter.Invoke(c.GetString());
                }

                if (fieldInfo.FieldType == typeof(Quaternion))
                {
                    Func<Quaternion> getter = MakeGetter<Quaternion>(target, fieldInfo);
                    Action<Quaternion> setter = MakeSetter<Quaternion>(target, fieldInfo);

                    access.Writer += c => c.Write(getter.Invoke());
                    access.Reader += c => setter.Invoke(c.GetQuaternion());
                }

                if (fieldInfo.IsDefined(typeof(AllowAccessAttribute), false))
                {
                    Func<Quaternion> getter = MakeGetter<Quaternion>(target, fieldInfo);
                    Action<Quaternion> setter = MakeSetter<Quaternion>(target, fieldInfo);
                }
            }

            // When no field has a supported type, Writer and Reader are still null, so callers
            // must check them before invoking.
            return access;
        }

        /// <summary>
        /// Chooses a write encoding for a property of desc by exact type, checked in order; the
        /// first match wins. Returns null for an unsupported type instead of throwing.
        /// </summary>
        public static Action<DataWriter> CreateWriter(CmdDesc desc, PropertyInfo prop)
        {
            if (prop.PropertyType == typeof(bool))
            {
                Func<bool> getter = MakeGetter<bool>(desc, prop);

                // The getter runs when the writer is invoked, not when it is built, so each write
                // sends the property's current value.
                return c => c.Write(getter.Invoke());
            }

            if (prop.PropertyType == typeof(byte))
            {
                Func<byte> getter = MakeGetter<byte>(desc, prop);

                return c => c.Write(getter.Invoke());
            }

            if (prop.PropertyType == typeof(int))
            {
                Func<int> getter = MakeGetter<int>(desc, prop);

                return c => c.Write(getter.Invoke());
            }

            if (prop.PropertyType == typeof(long))
            {
                Func<long> getter = MakeGetter<long>(desc, prop);

                return c => c.Write(getter.Invoke());
            }

            if (prop.PropertyType == typeof(float))
            {
                Func<float> getter = MakeGetter<float>(desc, prop);

                return c => c.Write(getter.Invoke());
            }

            if (prop.PropertyType == typeof(string))
            {
                Func<string> getter = MakeGetter<string>(desc, prop);

                return c => c.Write(getter.Invoke());
            }

            if (prop.PropertyType == typeof(Quaternion))
            {
                Func<Quaternion> getter = MakeGetter<Quaternion>(desc, prop);

                return c => c.Write(getter.Invoke());
            }

            // Check if we can pack the data ourselves
            if (prop.PropertyType.GetInterface(typeof(INetworkData).Name) != null)
            {
                // The interface is matched by its simple name through GetInterface. A value-type
                // property comes back boxed, because CreatePropertyGetter emits a box when T is an
                // interface.
                var func = MakeGetter<INetworkData>(desc, prop);
                // WriteTo is called on whatever the getter returns, so a null property value
                // throws NullReferenceException at write time.
                return c => func.Invoke().WriteTo(c);
            }

            return null;
        }

        /// <summary>
        /// Mirror of the property CreateWriter: the same type checks in the same order, each
        /// returning a delegate that reads one value from the stream and passes it to the
        /// property's setter.
        /// </summary>
        public static Action<DataReader> CreateReader(CmdDesc desc, PropertyInfo prop)
        {
            if (prop.PropertyType == typeof(bool))
            {
                var func = MakeSetter<bool>(desc, prop);
                // The read call decides how many bytes are consumed, so it must match the Write
                // overload the writer used for the same type.
                return c => func.Invoke(c.GetBool());
            }

            if (prop.PropertyType == typeof(byte))
            {
                var func = MakeSetter<byte>(desc, prop);
                return c => func.Invoke(c.GetByte());
            }

            if (prop.PropertyType == typeof(int))
            {
                var func = MakeSetter<int>(desc, prop);
                return c => func.Invoke(c.GetInt());
            }

            if (prop.PropertyType == typeof(long))
            {
                var func = MakeSetter<long>(desc, prop);
                return c => func.Invoke(c.GetLong());
            }

            if (prop.PropertyType == typeof(float))
            {
                var func = MakeSetter<float>(desc, prop);
                return c => func.Invoke(c.GetFloat());
            }

            if (prop.PropertyType == typeof(string))
            {
                var func = MakeSetter<string>(desc, prop);
                return c => func.Invoke(c.GetString());
            }

            if (prop.PropertyType == typeof(Quaternion))
            {
                var func = MakeSetter<Quaternion>(desc, prop);
                return c => func.Invoke(c.GetQuaternion());
            }

            // Check if we can pack the data ourselves
            if (prop.PropertyType.GetInterfaces().ToList().Contains(typeof(INetworkData)))
            {
                // Reading an INetworkData property is read, fill and store: fetch the current
                // value, let it deserialize itself, then assign it back.
                var getter = MakeGetter<INetworkData>(desc, prop);
                var setter = MakeSetter<INetworkData>(desc, prop);

                // For a struct property the getter returns a boxed copy; ReadFrom fills that box
                // and the setter unboxes it into the property, so without the setter call the read
                // data would be lost. For a class the setter reassigns the same reference.
                return c => { var d = getter.Invoke(); d.ReadFrom(c); setter.Invoke(d); };
            }

            return null;
        }

        /// <summary>
        /// Turns a PropertyInfo into a parameterless getter bound to target by closing
        /// CreatePropertyGetter over the target's runtime type and T.
        /// </summary>
        static Func<T> MakeGetter<T>(object target, PropertyInfo prop)
        {
            // The private method is found by its name string, so renaming CreatePropertyGetter
            // makes GetMethod return null and this call then throws.
            var method = typeof(DataCollector).GetMethod("CreatePropertyGetter", BindingFlags.Static | BindingFlags.NonPublic);
            // target.GetType() is used instead of the declared type, so for an instance of a class
            // derived from CmdDesc the emitted method's parameter is that derived class.
            var generic = method.MakeGenericMethod(target.GetType(), typeof(T));
            var func = generic.Invoke(null, new object[] { target, prop });

            return (Func<T>)func;
        }

        /// <summary>
        /// Setter counterpart of the property MakeGetter, closing CreatePropertySetter the same
        /// way.
        /// </summary>
        static Action<T> MakeSetter<T>(object target, PropertyInfo prop)
        {

            var method = typeof(DataCollector).GetMethod("CreatePropertySetter", BindingFlags.Static | BindingFlags.NonPublic);
            var generic = method.MakeGenericMethod(target.GetType(), typeof(T));
            var func = generic.Invoke(null, new object[] { target, prop });

            return (Action<T>)func;
        }

        /// <summary>
        /// Emits a small method (instance, value) that calls the property's set accessor, then
        /// binds it to caller so the result only needs the value.
        /// </summary>
        static Action<T> CreatePropertySetter<S, T>(S caller, PropertyInfo propInfo)
        {
            // GetSetMethod() with no arguments returns only a public set accessor; a private or
            // missing setter makes this return null instead of a delegate.
            var setMethod = propInfo.GetSetMethod();
            if (setMethod == null)
            {
                return null;
            }

            var args = new Type[] { typeof(S), typeof(T) };
            // Passing typeof(S) as owner attaches the dynamic method to S, which lets its IL reach
            // S's non-public members.
            var setter = new DynamicMethod("__set" + propInfo.Name + "_", typeof(void), args, typeof(S));
            ILGenerator gen = setter.GetILGenerator();
            gen.Emit(OpCodes.Ldarg_0);
            gen.Emit(OpCodes.Ldarg_1);

            // When a struct property is set through an interface-typed T such as INetworkData, the
            // argument arrives boxed; Unbox_Any turns it back into the struct the setter expects.
            // For primitive T the types already match and nothing is emitted.
            if (propInfo.PropertyType.IsValueType && typeof(T).IsInterface)
            {
                gen.Emit(OpCodes.Unbox_Any, propInfo.PropertyType);
            }

            // Callvirt dispatches virtually, so an override of the setter in a derived type is the
            // one that runs.
            gen.EmitCall(OpCodes.Callvirt, setMethod, null);
            gen.Emit(OpCodes.Ret);
            var setter2 = (Action<S, T>)setter.CreateDelegate(typeof(Action<S, T>));
            // The closure holds caller, so every call writes to that same instance.
            return c => setter2(caller, c);
        }

        /// <summary>
        /// Emits a method that calls the property's public get accessor on an instance and binds it
        /// to caller; returns null when no public get accessor exists.
        /// </summary>
        static Func<T> CreatePropertyGetter<S, T>(S caller, PropertyInfo propInfo)
        {
            var getMethod = propInfo.GetGetMethod();
            if (getMethod == null)
            {
                return null;
            }

            var args = new Type[] { typeof(S) };
            var getter = new DynamicMethod("__get" + propInfo.Name + "_", typeof(T), args, typeof(S));
            ILGenerator gen = getter.GetILGenerator();
            gen.Emit(OpCodes.Ldarg_0);
            gen.EmitCall(OpCodes.Callvirt, getMethod, null);

            // Example: a struct property read as INetworkData leaves the struct value on the
            // stack, so it is boxed to give an object reference that matches the interface return
            // type.
            if (propInfo.PropertyType.IsValueType && typeof(T).IsInterface)
            {
                gen.Emit(OpCodes.Box, propInfo.PropertyType);
            }


            gen.Emit(OpCodes.Ret);
            var getter2 = (Func<S, T>)getter.CreateDelegate(typeof(Func<S, T>));
            // Binding caller here means each invocation reads the live value from the same object.
            return () => getter2(caller);
        }

        /// <summary>
        /// Field version of CreateWriter: the same exact-type checks, plus INetworkData fields and
        /// List fields whose element type implements INetworkData. Returns null when nothing
        /// matches.
        /// </summary>
        public static Action<DataWriter> CreateWriter(CmdDesc desc, FieldInfo field)
        {
            if (field.FieldType == typeof(bool))
            {
                Func<bool> getter = MakeGetter<bool>(desc, field);

                return c => c.Write(getter.Invoke());
            }

            if (field.FieldType == typeof(byte))
            {
                Func<byte> getter = MakeGetter<byte>(desc, field);

                return c => c.Write(getter.Invoke());
            }

            if (field.FieldType == typeof(int))
            {
                Func<int> getter = MakeGetter<int>(desc, field);

                return c => c.Write(getter.Invoke());
            }

            if (field.FieldType == typeof(long))
            {
                Func<long> getter = MakeGetter<long>(desc, field);

                return c => c.Write(getter.Invoke());
            }

            if (field.FieldType == typeof(float))
            {
                Func<float> getter = MakeGetter<float>(desc, field);

                return c => c.Write(getter.Invoke());
            }

            if (field.FieldType == typeof(string))
            {
                Func<string> getter = MakeGetter<string>(desc, field);

                return c => c.Write(getter.Invoke());
            }

            if (field.FieldType == typeof(Quaternion))
            {
                Func<Quaternion> getter = MakeGetter<Quaternion>(desc, field);

                return c => c.Write(getter.Invoke());
            }

            // Check if we can pack the data ourselves
            if (field.FieldType.GetInterface(typeof(INetworkData).Name) != null)
            {
                // CreateFieldGetter casts a class field to INetworkData or boxes a struct field,
                // so WriteTo works for both.
                var func = MakeGetter<INetworkData>(desc, field);
                return c => func.Invoke().WriteTo(c);
            }

            // Only List<> itself is matched through its generic definition; subclasses of List and
            // other collection types fall through to null.
            if (field.FieldType.IsGenericType && (field.FieldType.GetGenericTypeDefinition() == typeof(List<>)))
            {
                Type genType = field.FieldType.GetGenericArguments()[0];
                // An element type without INetworkData falls through to null. PackList also
                // requires a public parameterless constructor, so MakeGenericMethod throws
                // ArgumentException for an element type without one.
                if (genType.GetInterfaces().ToList().Contains(typeof(INetworkData)))
                {
                    return MakeListPacker(desc, field, genType);
                }
            }

            return null;
        }

        /// <summary>
        /// Field version of CreateReader; the order and kinds of reads mirror the field
        /// CreateWriter so a stream written by one is consumed by the other.
        /// </summary>
        public static Action<DataReader> CreateReader(CmdDesc desc, FieldInfo field)
        {
            if (field.FieldType == typeof(bool))
            {
                var func = MakeSetter<bool>(desc, field);
                return c => func.Invoke(c.GetBool());
            }

            if (field.FieldType == typeof(byte))
            {
                var func = MakeSetter<byte>(desc, field);
                return c => func.Invoke(c.GetByte());
            }

            if (field.FieldType == typeof(int))
            {
                var func = MakeSetter<int>(desc, field);
                return c => func.Invoke(c.GetInt());
            }

            if (field.FieldType == typeof(long))
            {
                var func = MakeSetter<long>(desc, field);
                return c => func.Invoke(c.GetLong());
            }

            if (field.FieldType == typeof(float))
            {
                var func = MakeSetter<float>(desc, field);
                return c => func.Invoke(c.GetFloat());
            }

            if (field.FieldType == typeof(string))
            {
                var func = MakeSetter<string>(desc, field);
                return c => func.Invoke(c.GetString());
            }

            if (field.FieldType == typeof(Quaternion))
            {
                var func = MakeSetter<Quaternion>(desc, field);
                return c => func.Invoke(c.GetQuaternion());
            }

            // Check if we can pack the data ourselves
            if (field.FieldType.GetInterfaces().ToList().Contains(typeof(INetworkData)))
            {
                // Computed once when the reader is built, not on every read.
                bool isClass = field.FieldType.IsClass;

                var getter = MakeGetter<INetworkData>(desc, field);
                var setter = MakeSetter<INetworkData>(desc, field);

                return c => 
                { 
                    // For a class field this is the object the field already refers to; a null
                    // field makes ReadFrom throw NullReferenceException.
                    var d = getter.Invoke(); 
                    d.ReadFrom(c);

                    // A class instance is filled in place, so no write-back is needed. A struct
                    // field is read as a boxed copy, and only storing it back through the setter
                    // puts the read data into the field.
                    if(!isClass)
                        setter.Invoke(d); 
                };
              
            }

            // Lists are read into the existing list instance; the field itself is never
            // reassigned.
            if (field.FieldType.IsGenericType && (field.FieldType.GetGenericTypeDefinition() == typeof(List<>)))
            {
                Type genType = field.FieldType.GetGenericArguments()[0];
                if (genType.GetInterfaces().ToList().Contains(typeof(INetworkData)))
                {
                    return MakeListUnpacker(desc, field, genType);
                }
            }

            return null;
        }

        /// <summary>
        /// The element type is known only at runtime, so PackList&lt;T&gt; is closed over genType
        /// by reflection and invoked to get the writer.
        /// </summary>
        static Action<DataWriter> MakeListPacker(CmdDesc desc, FieldInfo field, Type genType)
        {
            var method = typeof(DataCollector).GetMethod("PackList", BindingFlags.Static | BindingFlags.NonPublic);
            var generic = method.MakeGenericMethod(genType);
            var func = generic.Invoke(null, new object[] { desc, field });

            return (Action<DataWriter>)func;
        }

        /// <summary>
        /// Writes a list as an int count followed by each element's own WriteTo output. Example:
        /// three elements give the count 3, then three payloads one after another.
        /// </summary>
        static Action<DataWriter> PackList<T>(CmdDesc desc, FieldInfo field) where T : INetworkData, new()
        {
            var listGetter = MakeGetter<List<T>>(desc, field);

            return c =>
            {
                // The list is fetched on each write, so items added after the writer was built are
                // included; a null list throws NullReferenceException at Count.
                var list = listGetter.Invoke();
                c.Write(list.Count);

                foreach (var b in list)
                    b.WriteTo(c);
            };
        }

        /// <summary>
        /// Same reflection pattern as MakeListPacker, closing UnpackList&lt;T&gt; over genType.
        /// </summary>
        static Action<DataReader> MakeListUnpacker(CmdDesc desc, FieldInfo field, Type genType)
        {
            var method = typeof(DataCollector).GetMethod("UnpackList", BindingFlags.Static | BindingFlags.NonPublic);
            var generic = method.MakeGenericMethod(genType);
            var func = generic.Invoke(null, new object[] { desc, field });

            return (Action<DataReader>)func;
        }


        /// <summary>
        /// Reads the int count that PackList writes first, then that many elements, each created
        /// with T's parameterless constructor and filled by ReadFrom.
        /// </summary>
        static Action<DataReader> UnpackList<T>(CmdDesc desc, FieldInfo field) where T : INetworkData, new()
        {
            var listGetter = MakeGetter<List<T>>(desc, field);

            return c =>
            {
                var list = listGetter.Invoke();
                int count = c.GetInt();
                // Clearing before adding makes the list hold only the streamed elements; a count
                // of zero or below leaves it empty.
                list.Clear();

                for (int i = 0; i < count; i++)
                {
                    // New instances are created for every element, so objects previously in the
                    // list are not reused.
                    var data = new T();
                    data.ReadFrom(c);
                    list.Add(data);
                }
            };
        }

        /// <summary>
        /// FieldInfo counterpart of the property MakeGetter; closes CreateFieldGetter by name over
        /// the target's runtime type and T.
        /// </summary>
        static Func<T> MakeGetter<T>(object target, FieldInfo field)
        {
            var method = typeof(DataCollector).GetMethod("CreateFieldGetter", BindingFlags.Static | BindingFlags.NonPublic);
            var generic = method.MakeGenericMethod(target.GetType(), typeof(T));
            var func = generic.Invoke(null, new object[] { target, field });

            return (Func<T>)func;
        }

        /// <summary>
        /// Closes CreateFieldSetter by name the same way; renaming that method breaks the lookup.
        /// </summary>
        static Action<T> MakeSetter<T>(object target, FieldInfo field)
        {
            var method = typeof(DataCollector).GetMethod("CreateFieldSetter", BindingFlags.Static | BindingFlags.NonPublic);
            var generic = method.MakeGenericMethod(target.GetType(), typeof(T));
            var func = generic.Invoke(null, new object[] { target, field });

            return (Action<T>)func;
        }

        /// <summary>
        /// Emits a method that loads a field from an instance of S and returns it as T, then binds
        /// it to caller. The name string is only a label.
        /// </summary>
        static Func<T> CreateFieldGetter<S, T>(S caller, FieldInfo field)
        {
            var name = field.ReflectedType.FullName + ".___get_" + field.Name;
            var args = new Type[] { typeof(S) };
            // The final true argument skips visibility checks, so the IL can read private fields
            // such as the ones GetAccessFor collects.
            var getter = new DynamicMethod(name, typeof(T), args, true);
            ILGenerator gen = getter.GetILGenerator();
            gen.Emit(OpCodes.Ldarg_0);
            gen.Emit(OpCodes.Ldfld, field);

            // When T is the field's exact type the value is returned unchanged. Otherwise a class
            // field is cast to T, and a struct field is boxed so it can be returned as an
            // interface such as INetworkData.
            if (typeof(T) != field.FieldType)
            {
                if (field.FieldType.IsClass)
                    gen.Emit(OpCodes.Castclass, typeof(T));
                else
                    gen.Emit(OpCodes.Box, field.FieldType);
            }
            gen.Emit(OpCodes.Ret);
            var getter2 = (Func<S, T>)getter.CreateDelegate(typeof(Func<S, T>));
            return () => getter2(caller);
        }

        /// <summary>
        /// Emits a method that stores a T value into a field of an S instance and binds it to
        /// caller, so the result only takes the new value.
        /// </summary>
        static Action<T> CreateFieldSetter<S, T>(S caller, FieldInfo field)
        {
            var name = field.ReflectedType.FullName + ".___set_" + field.Name;
            var args = new Type[] { typeof(S), typeof(T) };
            var setter = new DynamicMethod(name, typeof(void), args, true);
            ILGenerator gen = setter.GetILGenerator();
            gen.Emit(OpCodes.Ldarg_0);
            gen.Emit(OpCodes.Ldarg_1);

            if (typeof(T) != field.FieldType)
            {
                // Reverse of the getter's conversion: a class-typed field gets a cast from T, and
                // a struct field gets the boxed value unboxed to its own type before the store.
                if (field.FieldType.IsClass)
                    gen.Emit(OpCodes.Castclass, field.FieldType);
                else
                    gen.Emit(OpCodes.Unbox_Any, field.FieldType);

            }



            // Stfld writes straight into the object that caller refers to, which is how the
            // readers built on this setter change the target.
            gen.Emit(OpCodes.Stfld, field);
            gen.Emit(OpCodes.Ret);
            var setter2 = (Action<S, T>)setter.CreateDelegate(typeof(Action<S, T>));
            return c => setter2(caller, c);
        }

        public static Action<DataWriter> CreateWriter(FieldInfo field)
        {
            return null;
        }

        public static Action<DataReader> CreateReader(FieldInfo field)
        {
            return null;
        }

        /// <summary>
        /// Closes CreateFieldGetterNew over parentType and T by name; the delegate it returns takes
        /// the instance as its first argument instead of capturing one.
        /// </summary>
        static Func<S, T> MakeGetter<S, T>(Type parentType, FieldInfo field)
        {
            var method = typeof(DataCollector).GetMethod("CreateFieldGetterNew", BindingFlags.Static | BindingFlags.NonPublic);
            var generic = method.MakeGenericMethod(parentType, typeof(T));
            var func = generic.Invoke(null, new object[] { field });

            return (Func<S, T>)func;
        }

        /// <summary>
        /// Setter counterpart, closing CreateFieldSetterNew over parentType and T.
        /// </summary>
        static Action<S, T> MakeSetter<S, T>(Type parentType, FieldInfo field)
        {
            var method = typeof(DataCollector).GetMethod("CreateFieldSetterNew", BindingFlags.Static | BindingFlags.NonPublic);
            var generic = method.MakeGenericMethod(parentType, typeof(T));
            var func = generic.Invoke(null, new object[] { field });

            return (Action<S, T>)func;
        }

        /// <summary>
        /// Emits the same IL as CreateFieldGetter, but returns the unbound Func&lt;S, T&gt;, so one
        /// delegate can read the field from any instance passed in.
        /// </summary>
        static Func<S, T> CreateFieldGetterNew<S, T>(FieldInfo field)
        {
            var name = field.ReflectedType.FullName + ".___get_" + field.Name;
            var args = new Type[] { typeof(S) };
            var getter = new DynamicMethod(name, typeof(T), args, true);
            ILGenerator gen = getter.GetILGenerator();
            gen.Emit(OpCodes.Ldarg_0);
            gen.Emit(OpCodes.Ldfld, field);

            if (typeof(T) != field.FieldType)
            {
                if (field.FieldType.IsClass)
                    gen.Emit(OpCodes.Castclass, typeof(T));
                else
                    gen.Emit(OpCodes.Box, field.FieldType);
            }
            gen.Emit(OpCodes.Ret);
            return (Func<S, T>)getter.CreateDelegate(typeof(Func<S, T>));
        }

        /// <summary>
        /// Emits the same IL as CreateFieldSetter and returns the unbound Action&lt;S, T&gt;; the
        /// caller supplies the instance and the value on each call.
        /// </summary>
        static Action<S, T> CreateFieldSetterNew<S, T>(FieldInfo field)
        {
            var name = field.ReflectedType.FullName + ".___set_" + field.Name;
            var args = new Type[] { typeof(S), typeof(T) };
            var setter = new DynamicMethod(name, typeof(void), args, true);
            ILGenerator gen = setter.GetILGenerator();
            gen.Emit(OpCodes.Ldarg_0);
            gen.Emit(OpCodes.Ldarg_1);

            if (typeof(T) != field.FieldType)
            {
                if (field.FieldType.IsClass)
                    gen.Emit(OpCodes.Castclass, field.FieldType);
                else
                    gen.Emit(OpCodes.Unbox_Any, field.FieldType);

            }

            gen.Emit(OpCodes.Stfld, field);
            gen.Emit(OpCodes.Ret);
            return (Action<S, T>)setter.CreateDelegate(typeof(Action<S, T>));
        }
    }

}
