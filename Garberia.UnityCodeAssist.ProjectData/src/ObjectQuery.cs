/*
 * Keeps GameObject records by Id and ComponentData by component key in one shared instance, and
 * answers queries about the object that owns a component, its direct children, its parent and its
 * named data fields. Add(GameObject) links components to their owner only for objects with
 * Priority of at least 1000, so queries on components of other objects return null. Most queries
 * return (display, names, extra) triples: the first item is a component, child index or name, the
 * second collects object names joined by spaces, and the third is always empty.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Garberia.UnityCodeAssist.Synchronizer.Model;

namespace Garberia.UnityCodeAssist.ProjectData
{
    public class ObjectQuery
    {
        public static ObjectQuery Instance => _instance.Value;

        /// <summary>
        /// GameObject records keyed by Id; children and parents are resolved through it by id.
        /// </summary>
        private readonly Dictionary<string, GameObject> gameObjectData;
        /// <summary>
        /// Maps a component key to the GameObject holding it; every hierarchy query starts here and
        /// returns null when the key is absent.
        /// </summary>
        private readonly Dictionary<string, GameObject> componentReferences;
        /// <summary>
        /// Latest ComponentData per component key, read only by the TryGetComponentData methods.
        /// </summary>
        private readonly Dictionary<string, ComponentData> componentValuesByComponent;

        private static readonly Lazy<ObjectQuery> _instance = new Lazy<ObjectQuery>(() =>
        {
            return new ObjectQuery();
        });

        private ObjectQuery()
        {
            gameObjectData = new Dictionary<string, GameObject>();
            componentReferences = new Dictionary<string, GameObject>();
            componentValuesByComponent = new Dictionary<string, ComponentData>();
        }

        public void ClearData()
        {
            gameObjectData.Clear();
            componentReferences.Clear();
            componentValuesByComponent.Clear();
        }

        public void Add(GameObject gameObject)
        {
            // A later Add with the same Id replaces the record, but links made for the earlier
            // record's components are not removed here.
            gameObjectData[gameObject.Id] = gameObject;
            // An object with Priority 999 is still stored for child and parent lookups, but its
            // components cannot be queried. If two objects list the same component, the one added
            // last owns it.
            if (gameObject.Priority >= 1000)
            {
                foreach (var comp in gameObject.Components)
                {
                    componentReferences[comp] = gameObject;
                }
            }
        }

        public void Add(ComponentData componentData)
        {
            componentValuesByComponent[componentData.Component] = componentData;
        }

        /// <summary>
        /// The return value reflects only the component link; the ComponentData entry is dropped
        /// either way, and the GameObject record stays.
        /// </summary>
        public bool Remove(string component)
        {
            var removed = componentReferences.Remove(component);
            componentValuesByComponent.Remove(component);
            return removed;
        }

        public (string, string, string)[] GetComponents(string component)
        {
            // An empty string also raises ArgumentNullException, as in every query below.
            if (string.IsNullOrEmpty(component)) { throw new ArgumentNullException(nameof(component)); }
            if (!componentReferences.TryGetValue(component, out GameObject go)) { return null; }

            var dat = new List<(string, string, string)>();
            GetComponentsOfGameObject(dat, go);
            return dat.ToArray();
        }

        public (string, string, string)[] GetComponentsAndChildren(string component)
        {
            if (string.IsNullOrEmpty(component)) { throw new ArgumentNullException(nameof(component)); }
            if (!componentReferences.TryGetValue(component, out GameObject go)) { return null; }

            var dat = new List<(string, string, string)>();
            GetComponentsOfGameObject(dat, go);

            // Only direct children are visited, with no recursion; child ids that have no stored
            // record are skipped.
            foreach (var childGoId in go.ChildrenIds)
            {
                if (gameObjectData.TryGetValue(childGoId, out GameObject childGo))
                {
                    GetComponentsOfGameObject(dat, childGo);
                }
            }

            return dat.ToArray();
        }

        public (string, string, string)[] GetComponentsAndParent(string component)
        {
            if (string.IsNullOrEmpty(component)) { throw new ArgumentNullException(nameof(component)); }
            if (!componentReferences.TryGetValue(component, out GameObject go)) { return null; }

            var dat = new List<(string, string, string)>();
            GetComponentsOfGameObject(dat, go);

            // A parent id with no stored record is skipped, leaving only the object's own
            // components.
            if (go.ParentId != null)
            {
                if (gameObjectData.TryGetValue(go.ParentId, out GameObject parentGo))
                {
                    GetComponentsOfGameObject(dat, parentGo);
                }
            }

            return dat.ToArray();
        }

        /// <summary>
        /// Merges each component of go into dat: an unseen component adds (component, go.Name, ""),
        /// and a seen one appends " " + go.Name to its second item. For example, "Player" with a
        /// Rigidbody and its child "Gun" with a Rigidbody give ("Rigidbody", "Player Gun", "").
        /// </summary>
        private static void GetComponentsOfGameObject(List<(string, string, string)> dat, GameObject go)
        {
            var components = go.Components;
            for (var i = 0; i < components.Length; i++)
            {
                var goComponent = components[i];

                var index = dat.FindIndex(d => d.Item1 == goComponent);
                var curDisplay = goComponent;
                var itemT1 = go.Name;
                var itemT2 = string.Empty;

                if (index < 0)
                {
                    dat.Add((curDisplay, itemT1, itemT2));
                }
                else
                {
                    var (disp, t1, t2) = dat[index];
                    t1 += " " + itemT1;
                    dat[index] = (disp, t1, t2);
                }
            }
        }

        public (string, string, string)[] GetChildrenIndices(string component)
        {
            if (string.IsNullOrEmpty(component)) { throw new ArgumentNullException(nameof(component)); }
            if (!componentReferences.TryGetValue(component, out GameObject go)) { return null; }

            var dat = new List<(string, string, string)>();

            for (var i = 0; i < go.ChildrenIds.Length; i++)
            {
                var childGoId = go.ChildrenIds[i];
                if (gameObjectData.TryGetValue(childGoId, out GameObject childGo))
                {
                    // Display is the position in ChildrenIds, so indices stay aligned with it; a
                    // skipped id leaves a gap, giving "0", "2".
                    var curDisplay = i.ToString();
                    var itemT1 = childGo.Name;
                    var itemT2 = string.Empty;

                    var index = dat.FindIndex(d => d.Item1 == curDisplay);
                    if (index < 0)
                    {
                        dat.Add((curDisplay, itemT1, itemT2));
                    }
                    else
                    {
                        var (disp, t1, t2) = dat[index];
                        t1 += " " + itemT1;
                        dat[index] = (disp, t1, t2);
                    }
                }
            }
            return dat.ToArray();
        }

        public (string, string, string)[] GetChildrenNames(string component)
        {
            if (string.IsNullOrEmpty(component)) { throw new ArgumentNullException(nameof(component)); }
            if (!componentReferences.TryGetValue(component, out GameObject go)) { return null; }

            var dat = new List<(string, string, string)>();

            for (var i = 0; i < go.ChildrenIds.Length; i++)
            {
                var childGoId = go.ChildrenIds[i];
                if (gameObjectData.TryGetValue(childGoId, out GameObject childGo))
                {
                    var curDisplay = childGo.Name;
                    var itemT1 = string.Empty;
                    var itemT2 = string.Empty;

                    // Children sharing a name collapse into the first entry seen.
                    var index = dat.FindIndex(d => d.Item1 == curDisplay);
                    if (index < 0)
                    {
                        dat.Add((curDisplay, itemT1, itemT2));
                    }
                }
            }

            return dat.ToArray();
        }

        public string[] GetChildAtIndex(string component, int index)
        {
            if (string.IsNullOrEmpty(component)) { throw new ArgumentNullException(nameof(component)); }
            if (!componentReferences.TryGetValue(component, out GameObject go)) { return null; }

            var result = new List<string>();
            // An index past the last child returns null, while a child id with no stored record
            // yields an empty array.
            if (index >= go.ChildrenIds.Length)
            {
                return null;
            }

            var childGoId = go.ChildrenIds[index];
            if (gameObjectData.TryGetValue(childGoId, out GameObject childGo))
            {
                result.Add(childGo.Name);
            }

            // The result holds zero or one name.
            return result.Distinct().ToArray();
        }

        public string[] GetParent(string component)
        {
            if (string.IsNullOrEmpty(component)) { throw new ArgumentNullException(nameof(component)); }
            if (!componentReferences.TryGetValue(component, out GameObject go)) { return null; }

            var result = new List<string>();
            var parentId = go.ParentId;
            // A null or empty ParentId is reported as the literal "null/$Root"; a parent id with
            // no stored record yields an empty array.
            if (string.IsNullOrEmpty(parentId))
            {
                result.Add("null/$Root");
            }
            else if (gameObjectData.TryGetValue(parentId, out GameObject parent))
            {
                result.Add(parent.Name);
            }

            return result.Distinct().ToArray();
        }

        public bool TryGetComponentDataNames(string component, List<string> names)
        {
            if (string.IsNullOrEmpty(component)) { throw new ArgumentNullException(nameof(component)); }

            // Returns true whenever the key exists, even if the stored ComponentData is null, in
            // which case names is left unchanged. Names are appended to the caller's list, which
            // is not cleared first.
            var result = componentValuesByComponent.TryGetValue(component, out ComponentData cd);
            if (result && cd != null)
            {
                names.AddRange(cd.Data.Select(d => d.Item1));
            }
            return result;
        }

        public bool TryGetComponentDataValue(string component, string dataName, out string dataValue)
        {
            if (string.IsNullOrEmpty(component)) { throw new ArgumentNullException(nameof(component)); }
            if (string.IsNullOrEmpty(dataName)) { throw new ArgumentNullException(nameof(dataName)); }

            if (componentValuesByComponent.TryGetValue(component, out ComponentData cd))
            {
                // SingleOrDefault throws InvalidOperationException if more than one field carries
                // dataName. A match requires the names to be equal under ordinal string
                // comparison.
                var (fieldName, fieldValue) = cd.Data.SingleOrDefault(d => d.Item1 == dataName);
                if (fieldName == dataName)
                {
                    dataValue = fieldValue;
                    return true;
                }
            }

            dataValue = null;
            return false;
        }
    }
}
