using System;
using System.Collections.Generic;

namespace prineTia.Framework
{
    /// <summary>A list that several threads share; every call holds the list's lock.</summary>
    public class SyncList<T>
    {
        protected readonly List<T> m_list = new List<T>();

        public virtual void Add(T item_)
        {
            lock (m_list)
                m_list.Add(item_);
        }

        public virtual bool Remove(T item_)
        {
            lock (m_list)
                return m_list.Remove(item_);
        }

        public virtual void Clear()
        {
            lock (m_list)
                m_list.Clear();
        }

        public List<T> Find(Predicate<T> match_)
        {
            lock (m_list)
                return m_list.FindAll(match_);
        }

        public int Count
        {
            get { lock (m_list) return m_list.Count; }
        }

        public bool isEmpty => Count == 0;

        /// <summary>The first item, left in the list; default when empty.</summary>
        public T Peek()
        {
            lock (m_list)
                return m_list.Count > 0 ? m_list[0] : default(T);
        }

        /// <summary>Takes the first item out of the list; default when empty.</summary>
        public virtual T Next()
        {
            lock (m_list)
            {
                if (m_list.Count == 0)
                    return default(T);
                T item = m_list[0];
                Remove(item);
                return item;
            }
        }
    }

    /// <summary>A value that several threads share, read and written under a lock.</summary>
    public class VarMutex<T>
    {
        private readonly object m_lock = new object();
        private T m_value;

        public T Value
        {
            get { lock (m_lock) return m_value; }
            set { lock (m_lock) m_value = value; }
        }
    }
}
