/*
 * Loads the gun's models, albedo textures and sounds from an asset folder and builds the HDRP
 * materials they are drawn with. Load must run first: it sets the folder, loads each model into a
 * name lookup, makes the synthesized sounds and starts a coroutine that decodes the gunfire file
 * and cuts it into a loop and a tail. Materials are built on request from a model's submeshes and
 * cached per model name. MaterialBinder ties a renderer to a model by name and applies those
 * materials when it wakes.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.Rendering.HighDefinition;
namespace M2Browning
{
    public static class ModAssets
    {
        /// <summary>
        /// Each stays null if its file failed to load, which callers see as an empty material set.
        /// </summary>
        public static AlviriaModel Mount, Gun, Barrel, AmmoCan;
        /// <summary>
        /// FireLoop and FireTail stay null until the gunfire coroutine finishes, and for good if
        /// the file is missing or fails to load.
        /// </summary>
        public static AudioClip FireLoop, FireTail, DryClick, Hiss, Clunk;
        // Start and end of the loop region and end of the tail in the gunfire file, in seconds.
        const float LoopFrom = 59.5f, LoopTo = 82.6f, TailTo = 83.7f;
        /// <summary>
        /// Set by Load before any model or sound is read, since every path is built from it.
        /// </summary>
        static string dir;
        /// <summary>
        /// Runner.Create must have run first, because the gunfire loader is started as a coroutine
        /// on the Runner.
        /// </summary>
        public static void Load(string assetDir)
        {
            dir = assetDir;
            Mount   = LoadModel("m2_mount");
            Gun     = LoadModel("m2_gun");
            Barrel  = LoadModel("m2_barrel");
            AmmoCan = LoadModel("m2_ammo");
            DryClick = SoundSynth.DryClick();
            Hiss     = SoundSynth.Hiss();
            Clunk    = SoundSynth.Clunk();
            Runner.Run(LoadFireSound());
        }
        /// <summary>
        /// A null or unknown name gives null rather than throwing.
        /// </summary>
        public static AlviriaModel ModelByName(string n) => n != null && byName.TryGetValue(n, out var m) ? m : null;
        // ---------- models ----------
        static AlviriaModel LoadModel(string name)
        {
            try
            {
                // Any failure here or in the texture load is caught below, so one bad model leaves
                // only that field null.
                var m = AlviriaModel.Load(Path.Combine(dir, name + ".alviria"), name);
                string albedo = Path.Combine(dir, name + "_albedo.png");
                if (File.Exists(albedo))
                {
                    // The 2x2 size is a placeholder; LoadImage resizes the texture to the image it
                    // decodes, and the mipmap flag keeps mips for the anisotropic filtering set
                    // below.
                    var tex = new Texture2D(2, 2, TextureFormat.RGBA32, true) { name = name + "_albedo" };
                    ImageConversion.LoadImage(tex, File.ReadAllBytes(albedo));
                    tex.wrapMode = TextureWrapMode.Clamp;
                    tex.filterMode = FilterMode.Bilinear;
                    tex.anisoLevel = 4;
                    m.Albedo = tex;
                }
                // Only models that loaded end up in the lookup used by ModelByName.
                byName[name] = m;
                Plugin.Log.LogInfo($"Loaded model {name}: {m.Mesh.vertexCount} verts");
                return m;
            }
            catch (Exception e) { Plugin.Log.LogError($"Failed to load model {name}: {e}"); return null; }
        }
        // ---------- sound ----------
        static IEnumerator LoadFireSound()
        {
            string path = Path.Combine(dir, "m2_fire.mp3");
            if (!File.Exists(path)) { Plugin.Log.LogError("Missing audio file " + path); yield break; }
            // The absolute URI of a local path is a file URL, which lets the web request read the
            // file from disk.
            using (var req = UnityWebRequestMultimedia.GetAudioClip(new Uri(path).AbsoluteUri, AudioType.MPEG))
            {
                // Decode the whole clip into memory instead of streaming it from disk.
                var handler = (DownloadHandlerAudioClip)req.downloadHandler;
                handler.streamAudio = false;
                handler.compressed  = false;
                yield return req.SendWebRequest();
                if (req.result != UnityWebRequest.Result.Success)
                {
                    Plugin.Log.LogError("Could not load m2_fire.mp3: " + req.error);
                    yield break;
                }
                var full = DownloadHandlerAudioClip.GetContent(req);
                try
                {
                    CutFireClips(full);
                    Plugin.Log.LogInfo($"Loaded gunfire: loop {FireLoop.length:F1}s, tail {FireTail.length:F1}s");
                }
                catch (Exception e)
                {
                    // The whole file becomes the loop with no tail, and the method returns before
                    // the destroy below, so the clip now held by FireLoop survives.
                    Plugin.Log.LogError("Could not cut the gunfire loop, using the whole file: " + e);
                    FireLoop = full;
                    FireTail = null;
                    yield break;
                }
                // The source clip isn't needed once the two pieces are copied out of it.
                UnityEngine.Object.Destroy(full);
            }
        }
        // Split the file into a loop region and a tail, crossfading the end of the loop into
        // its start so repeating it doesn't click, and fading the tail out.
        static void CutFireClips(AudioClip full)
        {
            // Sample indexes below count frames; the interleaved array holds ch floats per frame,
            // so frame i, channel c sits at i * ch + c.
            int ch = full.channels, rate = full.frequency, total = full.samples;
            int loopStart = Mathf.Clamp((int)(LoopFrom * rate), 0, total - 1);
            // The loop is kept at least one second long; tailEnd is kept at least one frame past
            // it.
            int loopEnd   = Mathf.Clamp((int)(LoopTo   * rate), loopStart + rate, total);
            int tailEnd   = Mathf.Clamp((int)(TailTo   * rate), loopEnd + 1, total);
            var all = new float[total * ch];
            full.GetData(all, 0);
            // Tighten the loop so it doesn't start with a breath of silence: begin at the
            // first sample that is already fairly loud.
            float peak = 0f;
            // The peak is taken over the loop region before tightening, and a sample counts as
            // loud above a quarter of it.
            for (int i = loopStart * ch; i < loopEnd * ch; i++) peak = Mathf.Max(peak, Mathf.Abs(all[i]));
            for (int i = loopStart; i < loopEnd; i++)
            {
                bool loud = false;
                for (int c = 0; c < ch; c++) loud |= Mathf.Abs(all[i * ch + c]) > peak * 0.25f;
                // Backs off rate / 200 frames, 5 ms, so the attack isn't clipped; at 44100 Hz that
                // is 220 frames.
                if (loud) { loopStart = Mathf.Max(0, i - rate / 200); break; }
            }
            // ---- loop region, with a crossfade at its end ----
            int len = loopEnd - loopStart;
            int xf = rate / 25;   // 40 ms
            var loop = new float[len * ch];
            Array.Copy(all, loopStart * ch, loop, 0, len * ch);
            // At j = 0 the end keeps its own sample, and as j nears xf it becomes the loop's
            // opening sample, so the last frame leads smoothly into the first when it wraps.
            for (int j = 0; j < xf; j++)
            {
                float w = (float)j / xf;
                for (int c = 0; c < ch; c++)
                {
                    int idx = (len - xf + j) * ch + c;
                    loop[idx] = loop[idx] * (1f - w) + loop[j * ch + c] * w;
                }
            }
            FireLoop = AudioClip.Create("M2_FireLoop", len, ch, rate, false);
            FireLoop.SetData(loop, 0);
            // ---- tail, faded out at the end ----
            int tlen = tailEnd - loopEnd;
            var tail = new float[tlen * ch];
            Array.Copy(all, loopEnd * ch, tail, 0, tlen * ch);
            for (int j = 0; j < tlen; j++)
            {
                // The squared fade drops faster than a straight line: halfway through the tail the
                // gain is 0.5 squared, 0.25.
                float fade = 1f - (float)j / tlen;
                for (int c = 0; c < ch; c++) tail[j * ch + c] *= fade * fade;
            }
            FireTail = AudioClip.Create("M2_FireTail", tlen, ch, rate, false);
            FireTail.SetData(tail, 0);
        }
        // ---------- materials ----------
        static readonly Dictionary<string, AlviriaModel> byName = new Dictionary<string, AlviriaModel>();
        // One set of shared materials per model, so the pickup, the mount and the held gun
        // all draw from the same batches instead of each building its own copy.
        static readonly Dictionary<string, Material[]> materialCache = new Dictionary<string, Material[]>();
        /// <summary>
        /// With unique set, a fresh set is built and never cached, so changes to it don't reach
        /// other users of the model.
        /// </summary>
        public static Material[] MaterialsFor(AlviriaModel model, float smoothness, bool unique = false)
        {
            if (model == null) return new Material[0];
            // A cached set whose first material has been destroyed tests as null in Unity and is
            // rebuilt.
            if (!unique && materialCache.TryGetValue(model.Name, out var cached)
                && cached.Length > 0 && cached[0] != null) return cached;
            // HDRP/Lit so the scene lighting lands on the gun.
            var shader = Shader.Find("HDRP/Lit");
            // Without the shader nothing is cached, so a later call tries again.
            if (shader == null) return new Material[0];
            var mats = new Material[model.Submeshes.Count];
            for (int i = 0; i < mats.Length; i++)
            {
                var sm = model.Submeshes[i];
                var mat = new Material(shader) { name = $"{model.Name}_{i}" };
                // With an albedo map the base colour is white so the texture shows unchanged;
                // otherwise each submesh takes its own colour.
                if (model.Albedo != null) { mat.SetTexture("_BaseColorMap", model.Albedo); mat.SetColor("_BaseColor", Color.white); }
                else mat.SetColor("_BaseColor", sm.Colour);
                mat.SetFloat("_Smoothness", smoothness);
                mat.SetFloat("_Metallic", 0f);
                // Let HDRP set up the material's keywords and passes for these properties.
                try { HDMaterial.ValidateMaterial(mat); }
                catch (Exception e) { Plugin.Log.LogWarning("ValidateMaterial failed: " + e.Message); }
                mats[i] = mat;
            }
            // Later callers share this same array, so changing one of its materials changes the
            // gun everywhere it is drawn.
            if (!unique) materialCache[model.Name] = mats;
            return mats;
        }
        // Turns on the emissive colour map, with no emission until a colour is set.
        public static void EnableEmission(Material mat)
        {
            mat.EnableKeyword("_EMISSIVE_COLOR_MAP");
            mat.SetColor("_EmissiveColor", Color.black);
            mat.SetFloat("_UseEmissiveIntensity", 0);
            try { HDMaterial.ValidateMaterial(mat); } catch { }
        }
        // A flat glow on HDRP/Unlit.
        public static Material EmissiveUnlit(Color colour, float intensity)
        {
            var mat = new Material(Shader.Find("HDRP/Unlit")) { name = "M2_Emissive" };
            mat.SetColor("_UnlitColor", colour);
            // The colour is converted to linear space before being scaled by intensity for the
            // emission.
            mat.SetColor("_EmissiveColor", colour.linear * intensity);
            try { HDMaterial.ValidateMaterial(mat); } catch { }
            return mat;
        }
    }
    /// <summary>
    /// Applies on Awake, so modelName must be set before the component wakes, or Apply called again
    /// after it is set.
    /// </summary>
    public class MaterialBinder : MonoBehaviour
    {
        public string modelName;
        public float smoothness = 0.35f;
        // Build its own materials instead of sharing the cached ones.
        public bool unique;
        void Awake() => Apply();
        public void Apply()
        {
            var mats = ModAssets.MaterialsFor(ModAssets.ModelByName(modelName), smoothness, unique);
            var r = GetComponent<Renderer>();
            // On an empty set, as when the model failed to load, the renderer keeps whatever
            // materials it had.
            if (r != null && mats.Length > 0) r.sharedMaterials = mats;
        }
    }
}
