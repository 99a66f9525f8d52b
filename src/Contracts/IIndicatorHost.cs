namespace Contracts
{
    /// <summary>Receives the touch, close and reset events of a <see cref="SignalTracker"/>.</summary>
    public interface IIndicatorHost
    {
        void OnTouch(SignalTracker tracker, int index);

        void OnClose(SignalTracker tracker, int index, bool held);

        void OnReset(SignalTracker tracker);
    }
}
