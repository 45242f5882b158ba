namespace TrackerView
{
    /// <summary>
    /// How the VOP is shown, as kept in Settings.VOPFormat: a whole percent, a percent with one
    /// decimal, or the velocity over two.
    /// </summary>
    public enum VOPFormatType
    {
        PERCENTINT = 0,
        PERCENTDEC = 1,
        VELFACT = 2
    }
}
