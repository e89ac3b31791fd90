/*
 * Declares eight command values, numbered zero to seven in listed order.
 */
namespace Quickdraw;

internal enum HookCommand
{
    Open, OpenReverse, Next, Prev, Commit, CommitNow, Cancel, CloseSelected
}
