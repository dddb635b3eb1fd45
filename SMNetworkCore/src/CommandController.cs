/*
 * Registry and object pools for command descs. LoadDescs gives each type of a container
 * consecutive ids from the container's StartId, records the mapping in both directions and creates
 * one pool per type; a container class is loaded only once. LoadHandlers collects handler classes
 * into a list shared by all pools. A handler is attached only when a pool constructs a new desc,
 * so handlers must be loaded before the first desc of a type is created, and pooled descs keep
 * whatever handler they were built with.
 */
#define LOGGER_DEBUG_ENABLE

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using SM_Core;

namespace SM_NetworkCore
{
    internal class CommandController : DescContainer
    {
        /// <summary>
        /// All three maps are filled together in LoadDescs, so a type has a pool exactly when it
        /// has an id.
        /// </summary>
        private Dictionary<Type, CmdDescPool> m_descPool;
        private Dictionary<Type, Int32> m_typeToInt;
        private Dictionary<Int32, Type> m_intToType;

        private List<Type> m_descAll;
        private List<DescContainer> m_loadedAssemblies;

        /// <summary>
        /// Sums over every pool, read from the pool class's static counters.
        /// </summary>
        public static Int32 TotalCreated { get { return CmdDescPool.TotalCreated; } }
        public static Int32 TotalUsed { get { return CmdDescPool.TotalUsed; } }
        public static Int32 TotalReturned { get { return CmdDescPool.TotalReturned; } }

        public CommandController()
            : base(0)
        {
            m_typeToInt = new Dictionary<Type,int>();
            m_intToType = new Dictionary<Int32, Type>();
            m_descAll = new List<Type>();
            m_descPool = new Dictionary<Type, CmdDescPool>();
            m_loadedAssemblies = new List<DescContainer>();
        }

        public T GetCmd<T>() where T : CmdDesc
        {
            // An unregistered type gives null; otherwise the result is a pooled or new instance
            // that the caller hands back with ReturnToPool.
            if(!m_descPool.ContainsKey(typeof(T)))
            {
                return null;
            }

            return (T)m_descPool[typeof(T)].GetObject();
        }

        public CmdDesc GetDesc(int descType)
        {
            // Unknown ids give null, which Unpack passes on as an unreadable command.
            if (!m_intToType.ContainsKey(descType))
            {
                return null;
            }
            return GetDesc(m_intToType[descType]);
        }

        public CmdDesc GetDesc(Type descType)
        {
            if (!m_descPool.ContainsKey(descType))
            {
                return null;
            }

            return m_descPool[descType].GetObject();   
        }

        public bool ReturnDesc(CmdDesc desc)
        {
            if(desc == null)
            {
                Logger.LogError("Returned desc is null!");
                return false;
            }

            if(!m_descPool.ContainsKey(desc.GetType()))
            {
                Logger.LogError("Unrecognized desc " + desc.GetType());
                return false;
            }

            return m_descPool[desc.GetType()].ReturnObject(desc);
        }

        public int GetType(Type cmdDesc)
        {
            // -1 marks a type that no container registered.
            return m_typeToInt.ContainsKey(cmdDesc) ? m_typeToInt[cmdDesc] : -1;
        }

        public void Init()
        {
            LoadDescs(this);
        }

        public void LoadDescs(DescContainer descContainer)
        {
            // Containers are compared by class, so a second instance of an already loaded
            // container class is ignored.
            if(m_loadedAssemblies.Find(c => Object.Equals(c.GetType(), descContainer.GetType())) != null)
            {
                return;
            }

            List<Type> descs = descContainer.GetDescriptions();

            int index = descContainer.StartId;
            foreach (Type t in descs)
            {
                // Dictionary.Add throws on a repeated type or id. For example, a container with
                // StartId 0 and three descs takes ids 0 to 2, and a second container with StartId
                // 2 fails on its first type.
                m_typeToInt.Add(t, index);
                m_intToType.Add(index, t);
                m_descPool.Add(t, new CmdDescPool(t));
                index++;
            }
            m_descAll.AddRange(descs);
            m_loadedAssemblies.Add(descContainer);

            LogLoaded(descContainer, descs);
        }

        public void LoadHandlers(Assembly assembly)
        {
            CmdDescPool.UpdateAssembly(assembly);
        }

        /// <summary>
        /// Holds one queue of idle descs per type. Queue operations run under DdMonitor.Lock on the
        /// queue, while construction of new descs happens outside it.
        /// </summary>
        private class CmdDescPool
        {
            private readonly Queue<CmdDesc> m_container = new Queue<CmdDesc>();
            private Type m_type;

            private static List<Type> m_handlers = new List<Type>();

            private Int32 m_created = 0;
            private Int32 m_used = 0;
            private Int32 m_returned = 0;

            private static Int32 m_totalCreated = 0;
            private static Int32 m_totalUsed = 0;
            private static Int32 m_totalReturned = 0;

            public Int32 Count { get { return m_container.Count; } }
            public Int32 Created { get { return m_created; } }
            public Int32 Used { get { return m_used; } }
            public Int32 Returned { get { return m_returned; } }

            public static Int32 TotalCreated { get { return m_totalCreated; } }
            public static Int32 TotalUsed { get { return m_totalUsed; } }
            public static Int32 TotalReturned { get { return m_totalReturned; } }

            public CmdDescPool(Type type)
            {
                m_type = type;
            }

            public CmdDesc GetObject()
            {
                using (DdMonitor.Lock(m_container))
                {
                    if (m_container.Count > 0)
                    {
                        ++m_used;
                        ++m_totalUsed;
                        return m_container.Dequeue();
                    }
                }

                // Counts new constructions. From the tenth one of a type on, every further
                // creation logs a warning with the used and returned counts.
                m_created++;
                m_totalCreated++;
                if(m_created >= 10)
                {
                    Logger.LogWarning("CI", "Already created " + m_created + " objects of type " + m_type + ". Used " + m_used + ", returned " + m_returned);
                }

                return Create(m_type);
            }

            public bool ReturnObject(CmdDesc obj)
            {
                using (DdMonitor.Lock(m_container))
                {
                    // An object already waiting in the queue is not added twice, so a double
                    // return cannot hand the same object to two users; the call reports true in
                    // both cases.
                    if (!m_container.Contains(obj))
                    {
                        ++m_returned;
                        ++m_totalReturned;
                        m_container.Enqueue(obj);
                        return true;
                    }
                    return true;
                }
            }

            public static void UpdateAssembly(Assembly assembly)
            {
                // Appends to a list shared by all pools, so an assembly loaded twice adds its
                // handlers twice; the first match in FindHandlerForCmd wins.
                m_handlers.AddRange(assembly.GetTypes().Where(c => c.IsSubclassOf(typeof(CmdHandlerBase))));
            }

            private CmdDesc Create(Type typeDesc)
            {
                // GetConstructors lists public constructors only; a desc type without a public
                // parameterless one makes First throw.
                var desc = (CmdDesc)typeDesc.GetConstructors().First(c => c.GetParameters().Length == 0).Invoke(null);

                var type = FindHandlerForCmd(typeDesc, m_handlers);
                // With no matching handler, Handler stays null and Handle later logs an error.
                if(Object.Equals(type, null))
                {
                    return desc;
                }

                foreach(var ci in type.GetConstructors())
                {
                    if(ci.GetParameters().Length == 0)
                    {
                        var handler = (CmdHandlerBase)ci.Invoke(null);
                        handler.SetDesc(desc);
                        desc.Handler = handler;
                        break;
                    }
                }
                return desc;
            }

            private Type FindHandlerForCmd(Type cmdDesc, List<Type> from)
            {
                foreach(var type in from)
                {
                    var t = type.BaseType;
                    // A class deriving directly from CmdHandlerBase, or the open CmdHandler<T>
                    // itself, has CmdHandlerBase as its base and is skipped. Only classes whose
                    // base is a further handler subclass are matched.
                    if(Object.Equals(t, null) || !t.IsSubclassOf(typeof(CmdHandlerBase)))
                    {
                        continue;
                    }

                    if(FindHandlerRecursive(cmdDesc, t))
                    {
                        return type;
                    }
                }
                return null;
            }

            private bool FindHandlerRecursive(Type cmdDesc, Type baseType)
            {
                // Walks up the base chain and matches any one-argument generic base whose argument
                // is the desc type. For Y : X with X : CmdHandler<CmdPingDesc>, both X and Y match
                // CmdPingDesc, so list order decides.
                if(baseType.IsGenericType && baseType.GetGenericArguments().Count() == 1
                    && Object.Equals(baseType.GetGenericArguments()[0], cmdDesc))
                {
                    return true;
                }
                else if(!Object.Equals(baseType.BaseType, null))
                {
                    return FindHandlerRecursive(cmdDesc, baseType.BaseType);
                }
                return false;
            }
        }

        public Type[] GetAllDesc()
        {
            // Types come back in the order they were loaded.
            return m_descAll.ToArray();
        }

        [Conditional("LOGGER_DEBUG_ENABLE")]
        [DebuggerStepThrough]
        private void LogLoaded(DescContainer from, List<Type> descs)
        {
            if(descs.Count == 0)
            {
                Log("No descs in '" + from.GetType().Name + "'");
                return;
            }

            // Compiled in because this file defines LOGGER_DEBUG_ENABLE; the message lists each
            // type with its assigned id.
            var res = descs.Aggregate("Loaded from '" + from.GetType().Name + "' Descs:" + Environment.NewLine,
                (current, t) => current + ("\t" + t + "   AssemblyType=" + GetType(t) + "\n"));
            Log(res);
        }

        [Conditional("LOGGER_DEBUG_ENABLE")]
        [DebuggerStepThrough]
        private static void Log(string msg)
        {
            Logger.Log("CI", msg);
        }
    }
}
