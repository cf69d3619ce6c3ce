/*
 * Checks the equipment's pickup model in four cases: the bottle built from embedded mesh parts,
 * the fallback to the game's tonic model, no model at all, and parts whose normals must be
 * recalculated. It also covers the retry that builds the model once game assets appear after the
 * load. Host.Load with gameAssets makes the addressable assets available at once, while
 * GameAssets.Add followed by Time.Simulate makes them appear later, so the retry can run.
 * Whichever model is used must also be the display prefab of the equipment's pickup definition.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using BearHoney;
using HarmonyLib;
using RoR2;
using UnityEngine;
using UnityEngine.AddressableAssets;
using Xunit;

namespace BearHoney.Tests
{
    public class ModelTests
    {
        /// <summary>
        /// Blocks until the addressable asset has loaded, so tests can compare it directly.
        /// </summary>
        private static GameObject Asset(string key) => Addressables.LoadAssetAsync<GameObject>(key).WaitForCompletion();

        private static GameObject PickupDisplay() =>
            PickupCatalog.GetPickupDef(PickupCatalog.FindPickupIndex(BearHoneyPlugin.HoneyEquipment.equipmentIndex)).displayPrefab;

        /// <summary>
        /// Sums the triple product a·(b×c) over the triangles in [from, to). This sum is six times
        /// the signed volume the triangles enclose around the origin, so its sign shows their
        /// winding. For example, a=(1,0,0), b=(0,1,0), c=(0,0,1) gives b×c=(1,0,0) and a sum of 1.
        /// </summary>
        private static float SignedVolume(Mesh mesh, int from, int to)
        {
            float sum = 0f;
            for (int i = from; i < to; i += 3)
            {
                Vector3 a = mesh.vertices[mesh.triangles[i]];
                sum += Vector3.Dot(a, Vector3.Cross(mesh.vertices[mesh.triangles[i + 1]], mesh.vertices[mesh.triangles[i + 2]]));
            }
            return sum;
        }

        [Fact]
        public void TheBuiltBottleIsThePickupModelWithDoubleSidedPartsInItsOwnColours()
        {
            Host.Load(gameAssets: true);
            Material fruit = Asset(GameAssets.Fruit).GetComponentInChildren<MeshRenderer>().sharedMaterial;

            GameObject model = BearHoneyPlugin.HoneyEquipment.pickupModelPrefab;
            List<Transform> parts = model.transform.Cast<Transform>().ToList();
            Assert.Equal(new[] { "Body", "Collar", "Stopper", "HoneyRing", "HoneyDrop" }, parts.Select(p => p.gameObject.name));
            foreach (Transform part in parts)
            {
                Mesh mesh = part.GetComponent<MeshFilter>().sharedMesh;
                // Each part must be double-sided. The second half of the triangle list may only
                // index the second half of the vertices, and it must wind opposite to the first
                // half: positive volume in front, negative behind.
                int half = mesh.triangles.Length / 2;
                Assert.True(mesh.triangles.Skip(half).All(t => t >= mesh.vertices.Length / 2));
                Assert.True(SignedVolume(mesh, 0, half) > 0f);
                Assert.True(SignedVolume(mesh, half, mesh.triangles.Length) < 0f);
                Material material = part.GetComponent<MeshRenderer>().sharedMaterial;
                // Each part gets its own material instance but keeps the fruit material's shader.
                Assert.NotSame(fruit, material);
                Assert.Same(fruit.shader, material.shader);
            }
            Material body = parts[0].GetComponent<MeshRenderer>().sharedMaterial;
            Material collar = parts[1].GetComponent<MeshRenderer>().sharedMaterial;
            Material ring = parts[3].GetComponent<MeshRenderer>().sharedMaterial;
            // Body, collar and honey each carry their own colour, and the honey ring also glows
            // through its emission colour.
            Assert.Equal(new Color(0.13f, 0.18f, 0.32f), body.GetColor("_Color"));
            Assert.Equal(new Color(0.58f, 0.60f, 0.64f), collar.GetColor("_Color"));
            Assert.Equal(new Color(0.96f, 0.68f, 0.16f), ring.GetColor("_Color"));
            Assert.Equal(new Color(0.45f, 0.22f, 0.03f), ring.GetColor("_EmissionColor"));
            // The honey drop shares the ring's material instance rather than owning a copy.
            Assert.Same(ring, parts[4].GetComponent<MeshRenderer>().sharedMaterial);
            // The fruit asset's own material keeps its red colour and no emission. So tinting
            // changed only the copies.
            Assert.Equal(new Color(0.8f, 0.25f, 0.2f), fruit.GetColor("_Color"));
            Assert.Equal(default(Color), fruit.GetColor("_EmissionColor"));
            Assert.Same(model, PickupDisplay());
        }

        [Fact]
        public void WithoutTheCustomModelTheTonicIsThePickupModel()
        {
            Host.Load("[General]\nUseCustomModel = false\n", gameAssets: true);

            Assert.Same(Asset(GameAssets.Tonic), BearHoneyPlugin.HoneyEquipment.pickupModelPrefab);
        }

        [Fact]
        public void WithBothModelSettingsOffThereIsNoModelAndNoRetry()
        {
            Host.Load("[General]\nUseCustomModel = false\nUseTonicModelFallback = false\n");
            // With both model settings off, assets that arrive later still produce nothing, which
            // shows no retry is waiting.
            GameAssets.Add();
            Time.Simulate(1f);

            Assert.Null(BearHoneyPlugin.HoneyEquipment.pickupModelPrefab);
            Assert.Null(PickupDisplay());
        }

        // Stands one triangle with no normal indices in for every model part, as exported art may
        // have it.
        private static bool PartWithoutNormals(string name, ref Stream __result)
        {
            // Resources outside the model folder go through the real method; returning false skips
            // it and hands back the fake stream.
            if (!name.StartsWith("BearHoney.assets.model.")) return true;
            __result = new MemoryStream(Encoding.ASCII.GetBytes("v 0 0 0\nv 1 0 0\nv 0 1 0\nf 1 2 3\n"));
            return false;
        }

        [Fact]
        public void ModelPartsWithoutNormalsGetThemRecalculatedFromTheirFaces()
        {
            Host.Load();
            Harmony harmony = new Harmony("tests.model");
            // Patches the method on the assembly's runtime type, since Assembly.GetType() returns
            // that concrete type, whose override is what actually runs.
            harmony.Patch(typeof(BearHoneyPlugin).Assembly.GetType().GetMethod("GetManifestResourceStream", new[] { typeof(string) }),
                prefix: new HarmonyMethod(typeof(ModelTests).GetMethod(nameof(PartWithoutNormals), BindingFlags.Static | BindingFlags.NonPublic)));
            try
            {
                GameAssets.Add();
                Time.Simulate(1f);
            }
            finally
            {
                // Unpatching in finally leaves resource loading real for later tests, even if the
                // retry throws.
                harmony.UnpatchAll("tests.model");
            }

            Mesh body = BearHoneyPlugin.HoneyEquipment.pickupModelPrefab.transform.Cast<Transform>().First().GetComponent<MeshFilter>().sharedMesh;
            // The triangle is doubled into front and back copies, so 3 vertices become 6. Front
            // normal: (1,0,0)×(0,1,0) = (0,0,1). The back copy starting at vertex 3 gets the
            // opposite, (0,0,-1).
            Assert.Equal(6, body.vertices.Length);
            Assert.Equal(new Vector3(0f, 0f, 1f), body.normals[0]);
            Assert.Equal(new Vector3(0f, 0f, -1f), body.normals[3]);
        }

        [Fact]
        public void AssetsThatArriveAfterTheLoadArePickedUpByTheRetry()
        {
            Host.Load();
            // No game assets exist at this load, so there is no model until the retry finds them.
            Assert.Null(BearHoneyPlugin.HoneyEquipment.pickupModelPrefab);

            GameAssets.Add();
            Time.Simulate(1f);

            GameObject model = BearHoneyPlugin.HoneyEquipment.pickupModelPrefab;
            Assert.True(model.GetComponentInChildren<MeshFilter>());
            Assert.Same(model, PickupDisplay());
        }
    }
}
