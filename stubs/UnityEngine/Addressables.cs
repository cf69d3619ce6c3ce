// Stand-in for Unity's Addressables: the game's assets kept by key (the host puts placeholders in)
// and loaded by key.
using System.Collections.Generic;
using UnityEngine.AddressableAssets.ResourceLocators;
using UnityEngine.ResourceManagement;
using UnityEngine.ResourceManagement.AsyncOperations;

namespace UnityEngine.AddressableAssets
{
    public static class Addressables
    {
        // (host) Where the game's assets are put under their keys.
        public static readonly ResourceLocationMap ResourceLocator = new ResourceLocationMap();
        public static readonly ResourceManager ResourceManager = new ResourceManager();

        public static AsyncOperationHandle<T> LoadAssetAsync<T>(object key) => ResourceManager.ProvideResource<T>(ResourceLocator, key);
    }
}

namespace UnityEngine.AddressableAssets.ResourceLocators
{
    public sealed class ResourceLocationMap
    {
        internal readonly Dictionary<object, object> assets = new Dictionary<object, object>();

        // (host) Puts an asset under a key.
        public void Add(object key, object asset) => assets[key] = asset;

        public bool Locate(object key, out object asset) => assets.TryGetValue(key, out asset);
    }
}

namespace UnityEngine.ResourceManagement
{
    public sealed class ResourceManager
    {
        public AsyncOperationHandle<T> ProvideResource<T>(ResourceLocationMap locator, object key) =>
            new AsyncOperationHandle<T>(locator.Locate(key, out object asset) && asset is T found ? found : default);
    }
}

namespace UnityEngine.ResourceManagement.AsyncOperations
{
    public readonly struct AsyncOperationHandle<T>
    {
        private readonly T result;

        public AsyncOperationHandle(T result)
        {
            this.result = result;
        }

        public T WaitForCompletion() => result;
    }
}
