/*
 * Splits an item title into a display name and its trailing "#digits" number, falling back to
 * "Unnamed Item" for blank input.
 */
using System.Text.RegularExpressions;

namespace WhatnotWatcher.Helpers;

public static class ItemNameHelper
{
    public static (string Name, string Number) Parse(string? itemName)
    {
        if (string.IsNullOrWhiteSpace(itemName))
        {
            return ("Unnamed Item", "");
        }

        itemName = itemName.Trim();

        // For "Rare Card #12" this gives ("Rare Card", "#12"), keeping the "#"; titles without a
        // number come back whole.
        var match = Regex.Match(itemName, @"^(.*?)(\s*#\d+)$");

        if (!match.Success)
        {
            return (itemName, "");
        }

        var name = match.Groups[1].Value.Trim();
        var number = match.Groups[2].Value.Trim();

        return (name, number);
    }
}
