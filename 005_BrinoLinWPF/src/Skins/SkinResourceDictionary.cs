/*
 * Resource dictionary whose Source follows App.Skin: Light picks LightSource and any other skin
 * picks DarkSource. Setting either URI reapplies the choice.
 */
using System;
using System.Windows;
using BrinoLin.Core.Skins;

namespace BrinoLin.WPF.Skins;

public class SkinResourceDictionary : ResourceDictionary
{
    private Uri? lightSource;
    public Uri? LightSource
    {
        get => lightSource;
        set
        {
            lightSource = value;
            UpdateSource();
        }
    }

    private Uri? darkSource;
    public Uri? DarkSource
    {
        get => darkSource;
        set
        {
            darkSource = value;
            UpdateSource();
        }
    }

    public void UpdateSource()
    {
        Uri? source = App.Skin == Skin.Light ? LightSource : DarkSource;

        // A null URI for the active skin leaves Source unchanged, and an equal URI is not
        // reassigned.
        if (source != null && Source != source)
            Source = source;
    }
}
