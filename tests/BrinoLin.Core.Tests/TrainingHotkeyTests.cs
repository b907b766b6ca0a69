/*
 * Checks that display hotkeys add their display to a training window's hidden set on the first
 * press and remove it on the second, while other keys leave the set alone.
 */
using BrinoLin.Core.ViewModels;

namespace BrinoLin.Core.Tests;

/// <summary>The hotkeys that 005's training windows send and the core lacked.</summary>
public class TrainingHotkeyTests
{
    /// <summary>
    /// An empty sealed subclass lets the test create the window view model directly with new.
    /// </summary>
    private sealed class TrainingWindow : FreiesTrainingWindowViewModel;

    [Fact]
    public void A_display_key_hides_its_display_and_shows_it_again()
    {
        var window = new TrainingWindow();

        window.HandleHotkey(TrainingHotkey.ToggleSpeed);
        window.HandleHotkey(TrainingHotkey.TogglePulsBar);
        // ZoomReset is not a display toggle, so it leaves the hidden set unchanged.
        window.HandleHotkey(TrainingHotkey.ZoomReset);
        // Order() makes the comparison independent of the set's enumeration order.
        Assert.Equal([TrainingHotkey.TogglePulsBar, TrainingHotkey.ToggleSpeed], window.HiddenDisplays.Order());

        window.HandleHotkey(TrainingHotkey.ToggleSpeed);
        Assert.Equal([TrainingHotkey.TogglePulsBar], window.HiddenDisplays);
    }
}
