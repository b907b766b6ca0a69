/*
 * Names the two available display skins: Light and Dark.
 */
namespace BrinoLin.Core.Skins
{
    public enum Skin { Light, Dark }
}
