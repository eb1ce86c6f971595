// Stand-in for Unity's Addressables package: a host registers assets under keys, and a load hands
// back the registered asset at once (there is no asynchronous loading here).
using System.Collections.Generic;
using UnityEngine.ResourceManagement.AsyncOperations;

namespace UnityEngine.AddressableAssets
{
    public static class Addressables
    {
        static readonly Dictionary<string, Object> assets = new Dictionary<string, Object>();

        public static void Register(string key, Object asset) => assets[key] = asset;

        /// <summary>
        /// A null, unregistered or wrongly typed key yields default as Result here; in Unity the
        /// operation fails with an invalid-key error.
        /// </summary>
        public static AsyncOperationHandle<TObject> LoadAssetAsync<TObject>(object key) =>
            new AsyncOperationHandle<TObject>(key != null && assets.TryGetValue(key.ToString(), out var a) && a is TObject t ? t : default);
    }

    public class AssetReference
    {
        public AssetReference() : this("") { }
        public AssetReference(string guid) { AssetGUID = guid; }
        public virtual string AssetGUID { get; }
        public virtual object RuntimeKey => AssetGUID;
        public virtual bool RuntimeKeyIsValid() => !string.IsNullOrEmpty(AssetGUID);
    }

    public class AssetReferenceT<TObject> : AssetReference where TObject : Object
    {
        public AssetReferenceT(string guid) : base(guid) { }
    }
}

namespace UnityEngine.ResourceManagement.AsyncOperations
{
    public struct AsyncOperationHandle<TObject>
    {
        internal AsyncOperationHandle(TObject result) { Result = result; }
        public TObject Result { get; }
        public TObject WaitForCompletion() => Result;
    }
}
