using System;
using System.Collections.Generic;
using System.Linq;
using Ascent.UI;
using Godot;

namespace RenriMex.NativeKit
{
    /// <summary>
    /// Guard for mods whose code only works with the RenriMex Mod Loader. Call
    /// <see cref="Check"/> once from your mod's Dec <c>PostLoad</c>.
    /// </summary>
    public static class LoaderRequired
    {
        #region Notice

        const string Key = "renrimex.nativekit.loaderRequired";

        static SceneTree _tree;
        static List<string> _names;
        static Action<string> _log;

        /// <summary>
        /// Checks whether the loader's framework assemblies are present. Records
        /// <paramref name="modName"/> and arms a one-shot notice (once per
        /// session) when they aren't. Returns whether they are.
        /// </summary>
        public static bool Check(string modName, Action<string> log)
        {
            bool ok;
            // Any exception from the probe counts as the loader being absent.
            try { ok = Probe(); } catch { ok = false; }
            if (ok) return true;

            List<string> shared;
            bool first;
            // Locking on typeof(AppDomain) gives every mod in the process one shared lock, since
            // each mod carries its own copy of this class.
            lock (typeof(AppDomain))
            {
                // The name list lives in AppDomain data, so all copies share one list and only the
                // first caller arms the notice.
                shared = AppDomain.CurrentDomain.GetData(Key) as List<string>;
                first = shared == null;
                if (first)
                {
                    shared = new List<string>();
                    AppDomain.CurrentDomain.SetData(Key, shared);
                }
                // Duplicate names are ignored, so calling Check twice for one mod lists it once.
                if (!shared.Contains(modName)) shared.Add(modName);
            }

            log?.Invoke(modName + " needs the RenriMex Mod Loader, which is not running: not started this session.");
            // Later callers only add to the shared list; the armed handler reads it when it fires,
            // so they still appear.
            if (first) Armer(shared, log);
            return false;
        }

        /// <summary>The notice text for the given mod names.</summary>
        public static (string title, string body) Notice(IReadOnlyList<string> names)
        {
            // Three names give "A, B and C"; one name is used alone. An empty list would fail
            // here.
            var subject = names.Count == 1 ? names[0] : string.Join(", ", names.Take(names.Count - 1)) + " and " + names[names.Count - 1];
            var verb = names.Count == 1 ? "needs" : "need";
            var them = names.Count == 1 ? "it is" : "they are";
            return ("RenriMex Mod Loader required",
                $"{subject} {verb} the RenriMex Mod Loader, which is not running, so {them} off for this session.\n\n" +
                "Install it with the RenriMex Hub from renrimex.dev. After a game update, open the Hub to re-apply it.");
        }

        // Shows the notice on the first frame the main menu is open
        static void Arm(List<string> names, Action<string> log)
        {
            try
            {
                _names = names;
                _log = log;
                _tree = Engine.GetMainLoop() as SceneTree;
                if (_tree == null) { log?.Invoke("no scene tree: the loader notice can't be shown."); return; }
                _tree.ProcessFrame += OnFrame;
            }
            catch (Exception ex) { log?.Invoke("the loader notice could not be armed: " + ex.Message); }
        }

        static void OnFrame()
        {
            if (!MainMenu.IsOpen) return;
            // Unsubscribing before showing keeps the notice one-shot even if the dialog throws.
            _tree.ProcessFrame -= OnFrame;

            List<string> names;
            // A copy is taken under the shared lock because other mods may still be adding names.
            lock (typeof(AppDomain)) names = _names.ToList();
            var (title, body) = Notice(names);
            try { DialogMaker.MakeTextBoxWithConfirm(title, body, () => { }); }
            catch (Exception ex) { _log?.Invoke("the loader notice could not be shown: " + ex.Message); }
            try { GD.Print("[RenriMex] " + title + ": " + body.Replace("\n", " ")); } catch { }
        }

        #endregion

        // true when the loader's framework assemblies are loaded (the loader
        // itself and its Harmony)
        public static Func<bool> Probe = () =>
        {
            // Assemblies with no name are mapped to an empty string so the set holds no nulls.
            var names = new HashSet<string>(AppDomain.CurrentDomain.GetAssemblies().Select(a => a.GetName().Name ?? ""));
            return names.Contains("AshLoader") && names.Contains("AshHarmony");
        };

        // armer(names, log) shows the notice once the main menu is up
        public static Action<List<string>, Action<string>> Armer = Arm;
    }
}
