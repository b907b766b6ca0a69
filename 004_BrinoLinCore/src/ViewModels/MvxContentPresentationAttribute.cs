/*
 * Marker attribute without members; it carries no data of its own.
 */
using System;

namespace BrinoLin.Core.ViewModels
{
    internal class MvxContentPresentationAttribute : Attribute
    {
    }
}
