using Contracts;

namespace App.Levels
{
    /// <summary>
    /// Receives price touches: the level detectors call it, TouchDispatcher fans it out and
    /// LevelTracker consumes it.
    /// </summary>
    public interface ITouchSink
    {
        void OnTouch(in PriceTouch touch);
    }

    public enum TouchOutcome { Open, Held, Broken, Expired }
}
