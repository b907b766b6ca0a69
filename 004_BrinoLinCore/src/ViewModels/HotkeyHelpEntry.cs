/*
 * Defines a hotkey help line made of a key combination and its description.
 */
namespace BrinoLin.Core.ViewModels;

public record HotkeyHelpEntry(string Keys, string Description);
