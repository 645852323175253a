// Stand-in for UI Toolkit's UQuery: finds elements of a type by name and class, the root included, depth first.
using System;
using System.Collections.Generic;

namespace UnityEngine.UIElements
{
    public struct UQueryBuilder<T> where T : VisualElement
    {
        private readonly VisualElement _root;
        private readonly string _name;
        private readonly string _className;

        internal UQueryBuilder(VisualElement root, string name, string className)
        {
            _root = root;
            _name = name;
            _className = className;
        }

        public T First()
        {
            T found = null;
            Walk(_root, e =>
            {
                found = e;
                return false;
            });
            return found;
        }

        public List<T> ToList()
        {
            var all = new List<T>();
            Walk(_root, e =>
            {
                all.Add(e);
                return true;
            });
            return all;
        }

        public void ForEach(Action<T> funcCall)
        {
            foreach (T e in ToList())
            {
                funcCall(e);
            }
        }

        /// <summary>Visits matches in order until <paramref name="visit"/> says stop.</summary>
        private bool Walk(VisualElement e, Func<T, bool> visit)
        {
            if (e == null)
            {
                return true;
            }
            if (e is T t && (_name == null || e.name == _name) && (_className == null || e.ClassListContains(_className)))
            {
                if (!visit(t))
                {
                    return false;
                }
            }
            for (int i = 0; i < e.hierarchy.childCount; i++)
            {
                if (!Walk(e.hierarchy[i], visit))
                {
                    return false;
                }
            }
            return true;
        }
    }
}
