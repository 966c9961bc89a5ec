namespace CalnoDex.BrowserCore;

/// <summary>The window and process reads and writes that <see cref="WindowBrandingPlan"/> makes.</summary>
internal interface IWindowBrandingBackend
{
    nint SmallIcon { get; }
    nint LargeIcon { get; }
    BrandingValue Read(nint window, BrandingSlot slot);
    void Write(nint window, BrandingWrite write);
    BrowserBrandingProcess Process();
    BrowserBrandingWindow Window(nint window);
}
