/*
 * Pairs a menu title with the action to run when it's chosen.
 */
using System;

namespace DeskPet.Shell
{
    public readonly record struct MenuEntry(string title, Action action);
}
