// Stand-in for the game process starting: the engine, the game, the loader's broker and the decs begin
// anew, the game's decs and the given dec folders are parsed, and the game's music player starts.
using System.IO;
using Ascent.Audio;
using Ascent.Engine;
using Ascent.Worlds;
using Godot;
using RenriMex.ModLoader;

namespace Stubs
{
    public static class Host
    {
        public static string GameDecsDir => Path.Combine(Path.GetDirectoryName(typeof(Host).Assembly.Location), "GameDecs");

        public static void Boot(params string[] decDirs)
        {
            World.End();
            Engine.Tree = new SceneTree();
            Time.Usec = 0;
            AudioStreamPlayer.All.Clear();
            AudioServer.Reset();
            GameRoot.MainNode = new Node { Name = "Main" };
            Ascent.UI.MainMenu.IsOpen = false;
            WorldStateBroker.Instance = new WorldStateBroker();
            Dec.Database.Clear();
            var parser = new Dec.Parser();
            parser.AddDirectory(GameDecsDir);
            foreach (var d in decDirs) parser.AddDirectory(d);
            parser.Finish();
            MusicPlayer.Start();
        }
    }
}
