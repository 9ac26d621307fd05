/*
 * After loading, checks for the required mod loader, printing messages with a prefix and
 * discarding any exception.
 */
using System;
using Dec;
using RenriMex.NativeKit;

namespace ReactiveScore.Native
{
    public class Bootstrap : Dec.Dec
    {
        public override void PostLoad(Action<string> reporter)
        {
            try { LoaderRequired.Check("Reactive Score", m => Godot.GD.Print("[Reactive Score] " + m)); } catch { }
        }
    }
}
