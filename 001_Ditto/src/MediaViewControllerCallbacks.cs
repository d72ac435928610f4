namespace Ditto {
    /// <summary>
    /// Position is passed as a double in the unit the media view uses.
    /// </summary>
    public delegate void DTMediaControlViewWantsToSeekToPositionEvent(double position);
    public delegate void DTMediaControlViewWantsToSetRateEvent(double rate);
}
