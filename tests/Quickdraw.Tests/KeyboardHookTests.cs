/*
 * Drives KeyboardHook.Decide directly with virtual-key codes and modifier flags, checking for each
 * key the command it yields and whether it is swallowed. The first test walks one session from
 * Alt+Tab through its keys to the Alt release and EndSession; the second checks that Enabled gates
 * opening a session.
 */
using Xunit;

namespace Quickdraw.Tests;

public class KeyboardHookTests
{
    const int Tab = 0x09, Enter = 0x0D, Shift = 0xA0, Esc = 0x1B, Del = 0x2E, LAlt = 0xA4, A = 0x41;

    /// <summary>
    /// Alt defaults to held, so each call without alt: false is a key pressed while Alt is down;
    /// returning a pair lets one assertion check command and swallow flag together.
    /// </summary>
    static (HookCommand? Cmd, bool Swallow) Key(KeyboardHook h, int vk, bool up = false, bool alt = true, bool shift = false, bool injected = false)
    {
        var cmd = h.Decide(vk, up, injected, alt, shift, out bool swallow);
        return (cmd, swallow);
    }

    [Fact]
    public void Alt_Tab_opens_a_session_whose_keys_become_commands_until_it_ends()
    {
        var h = new KeyboardHook(_ => { });

        Assert.Equal((null, false), Key(h, Tab, alt: false));               // a plain Tab
        Assert.Equal((null, false), Key(h, Tab, injected: true));           // the program's own input
        // Only an Alt+Tab that is neither plain nor injected opens the session and is swallowed;
        // later Tabs in it give Next rather than Open.
        Assert.Equal((HookCommand.Open, true), Key(h, Tab));
        Assert.Equal((null, true), Key(h, Tab, up: true));
        Assert.Equal((HookCommand.Next, true), Key(h, Tab));
        Assert.Equal((HookCommand.Prev, true), Key(h, Tab, shift: true));
        Assert.Equal((HookCommand.Cancel, true), Key(h, Esc));
        Assert.Equal((HookCommand.CloseSelected, true), Key(h, Del));
        Assert.Equal((HookCommand.CommitNow, true), Key(h, Enter));
        Assert.Equal((null, false), Key(h, Shift));                          // Shift must reach Windows
        Assert.Equal((null, false), Key(h, A));
        Assert.Equal((null, false), Key(h, LAlt));
        Assert.Equal((HookCommand.Commit, false), Key(h, LAlt, up: true));  // Alt is never left down

        h.EndSession();
        Assert.Equal((null, false), Key(h, Esc));
        // With the session ended, Esc passes through again and Shift+Tab opens a new session in
        // reverse.
        Assert.Equal((HookCommand.OpenReverse, true), Key(h, Tab, shift: true));
    }

    [Fact]
    public void A_disabled_hook_passes_every_key_and_starts_no_session()
    {
        var h = new KeyboardHook(_ => { }) { Enabled = false };

        Assert.Equal((null, false), Key(h, Tab));
        h.Enabled = true;
        Assert.Equal((HookCommand.Open, true), Key(h, Tab));
    }
}
