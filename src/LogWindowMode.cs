/*
 * Selects how LogWindowManager.Open shows a log: separate windows, tabs, or a split window.
 */
namespace LorreMex
{
    public enum LogWindowMode { Individual, Tabs, Split }
}
