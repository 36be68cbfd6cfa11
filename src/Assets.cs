/*
 * Resolves Addressables assets by key and reflects into objects to set instance fields or run
 * methods by name. Load first asks every resource locator for the exact key and type, then falls
 * back to any string key whose tail is the requested file name, and throws if neither finds a
 * location. Loads block through WaitForCompletion, so callers get the asset synchronously.
 */
using System;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.ResourceManagement.ResourceLocations;

namespace SeraphicAscent
{
    internal static class Assets
    {
        public static T Load<T>(string key) where T : UnityEngine.Object
        {
            foreach (var locator in Addressables.ResourceLocators)
            {
                if (locator.Locate(key, typeof(T), out var locations) && locations.Count > 0)
                    return Addressables.LoadAssetAsync<T>(locations[0]).WaitForCompletion();
            }

            // Example: key "a/b/Ring.prefab" gives "/Ring.prefab"; the leading slash stops
            // "OtherRing.prefab" from matching, and the first locator key ending with it, ignoring
            // case, wins.
            var wanted = "/" + System.IO.Path.GetFileName(key);
            foreach (var locator in Addressables.ResourceLocators)
            {
                foreach (var candidate in locator.Keys)
                {
                    if (candidate is string name && name.EndsWith(wanted, StringComparison.OrdinalIgnoreCase)
                        && locator.Locate(candidate, typeof(T), out var locations) && locations.Count > 0)
                    {
                        Plugin.Log.LogInfo("Resolved native asset " + name);
                        return Addressables.LoadAssetAsync<T>(locations[0]).WaitForCompletion();
                    }
                }
            }

            throw new Exception("Missing native asset " + key);
        }

        public static void Set(object target, string field, object value)
        {
            // Only fields reachable from the runtime type with these flags are found; private
            // fields declared on a base class are not.
            var info = target.GetType().GetField(field,
                System.Reflection.BindingFlags.Instance |
                System.Reflection.BindingFlags.Public |
                System.Reflection.BindingFlags.NonPublic);
            if (info == null) throw new System.MissingFieldException(target.GetType().Name, field);
            info.SetValue(target, value);
        }

        public static void Call(object target, string method)
        {
            var info = target.GetType().GetMethod(method,
                System.Reflection.BindingFlags.Instance |
                System.Reflection.BindingFlags.Public |
                System.Reflection.BindingFlags.NonPublic);
            if (info == null) throw new System.MissingMethodException(target.GetType().Name, method);
            info.Invoke(target, null);
        }
    }
}
