/*
 * Drives a step-by-step terminal form in which the crew's bomb observations are entered: case
 * marking, display text, wire count, then each wire color left to right, followed by a review and
 * submit. TryHandle parses each command, answers navigation and info commands through the supplied
 * callbacks, and otherwise treats input as an answer to the current step, by name or by its listed
 * number. Prompt renders the current step's question and numbered choices, and Back steps the form
 * backwards. State persists only while the caller reports that this page owns the terminal.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace TelviVia.Contracts.Defuse;

/// <summary>Terminal page state for the observations a crew reports from a bomb.</summary>
internal sealed class DefuseTerminalSession
{
    /// <summary>
    /// Each list's order sets the 1-based numbers shown beside its choices; for example, typing 2
    /// at the marking step picks MANTA.
    /// </summary>
    internal static readonly string[] Markings = ["KILO", "MANTA", "RUST", "OMEGA", "TYPE-7"];
    internal static readonly string[] Displays = ["ARMED", "ERROR", "LOCKED"];
    internal static readonly string[] Colors = ["RED", "BLUE", "YELLOW", "GREEN", "WHITE", "BLACK"];

    private enum Step { Home, Marking, Display, Count, Wire, Review }

    private Step _step;
    private string _marking, _display;
    private int _count;
    /// <summary>
    /// Wires in the order reported, left to right; filled one per answer until it holds _count
    /// entries.
    /// </summary>
    private readonly List<string> _wires = [];

    internal void Reset()
    {
        _step = Step.Home;
        _marking = _display = null;
        _count = 0;
        _wires.Clear();
    }

    /// <summary>Handles a terminal command for this page. Returns false when the
    /// command is not meant for this page.</summary>
    internal bool TryHandle(string input, bool ownsPage,
        Func<string> status, Func<string> manual, Func<string> report,
        Func<string, string, string[], string> submit, out string text)
    {
        text = null;
        string command = (input ?? string.Empty).Trim().ToLowerInvariant();
        bool entry = command == "defuse" || command.StartsWith("defuse ", StringComparison.Ordinal)
            || command == "fieldsupport" || command.StartsWith("fieldsupport ", StringComparison.Ordinal)
            || command == "field support" || command.StartsWith("field support ", StringComparison.Ordinal);
        // When another page is showing, any partial form is discarded, so a diagnostic never
        // resumes after the crew leaves the page.
        if (!ownsPage)
            Reset();
        if (entry)
        {
            // Strips the entry word, checking the longer spaced form first: "field support start"
            // loses 13 characters and becomes "start", while "defuse" alone becomes empty and
            // shows Home.
            int prefix = command.StartsWith("field support", StringComparison.Ordinal) ? 13
                : command.StartsWith("fieldsupport", StringComparison.Ordinal) ? 12 : 6;
            command = command[prefix..].Trim();
        }
        else if (!ownsPage)
        {
            // Non-entry input is left to other handlers when this page is not showing.
            return false;
        }

        switch (command)
        {
            case "" or "home" or "cancel":
                Reset();
                text = Home();
                return true;
            case "start" or "restart" or "diagnostic":
                Reset();
                _step = Step.Marking;
                text = Prompt();
                return true;
            case "status":
                text = status();
                return true;
            case "instructions" or "manual":
                text = manual();
                return true;
            case "info" or "report":
                text = report();
                return true;
            case "back":
                Back();
                text = _step == Step.Home ? Home() : Prompt();
                return true;
            case "submit":
                if (_step != Step.Review)
                {
                    text = "Complete the observations before submitting.\n\n" + Prompt();
                    return true;
                }
                // Only a result starting with DIAGNOSTIC SAVED clears the form; any other result
                // keeps the answers so they can be corrected with BACK and submitted again.
                text = submit(_marking, _display, _wires.ToArray());
                if ((text ?? string.Empty).StartsWith("DIAGNOSTIC SAVED", StringComparison.OrdinalIgnoreCase))
                {
                    Reset();
                    text = report();
                }
                return true;
        }

        // At Home only entry commands are answered; free text such as a color falls through to
        // other handlers.
        if (_step == Step.Home)
        {
            if (!entry) return false;
            text = Home();
            return true;
        }

        string[] choices = (_step == Step.Marking ? Markings : _step == Step.Display ? Displays
            : _step == Step.Count ? new[] { "3", "4", "5" }
            : _step == Step.Wire ? Colors : Array.Empty<string>());
        int option = Array.FindIndex(choices, v => v.Equals(command, StringComparison.OrdinalIgnoreCase));
        // Numbers map to list positions except at the count step, where the choices are themselves
        // numbers: there "4" matches the second choice, and "1" matches nothing and is rejected.
        if (option < 0 && _step != Step.Count && int.TryParse(command, out int numbered))
            option = numbered - 1;
        if (option < 0 || option >= choices.Length)
        {
            // Input that looks like an answer gets a retry prompt; anything else clears the form
            // and is passed on, so an unrelated command abandons the diagnostic.
            if (entry || int.TryParse(command, out _)
                || Markings.Concat(Displays).Concat(Colors).Any(v => v.Equals(command, StringComparison.OrdinalIgnoreCase)))
            {
                text = "That is not one of the choices.\n\n" + Prompt();
                return true;
            }
            Reset();
            return false;
        }

        if (_step == Step.Marking)
        {
            _marking = choices[option];
            _step = Step.Display;
        }
        else if (_step == Step.Display)
        {
            _display = choices[option];
            _step = Step.Count;
        }
        else if (_step == Step.Count)
        {
            _count = int.Parse(choices[option]);
            // Clears earlier wires so that changing the count after BACK starts the wire list
            // over.
            _wires.Clear();
            _step = Step.Wire;
        }
        else if (_step == Step.Wire)
        {
            _wires.Add(choices[option]);
            // Moves to review once the last wire is given; a count of 3 needs three wire answers.
            if (_wires.Count == _count)
                _step = Step.Review;
        }
        text = Prompt();
        return true;
    }

    private void Back()
    {
        // Falls through into the wire branch, so BACK from review also drops the last wire and
        // asks for it again.
        if (_step == Step.Review) _step = Step.Wire;
        if (_step == Step.Wire)
        {
            if (_wires.Count > 0) _wires.RemoveAt(_wires.Count - 1);
            else _step = Step.Count;
        }
        else if (_step == Step.Count) _step = Step.Display;
        else if (_step == Step.Display) _step = Step.Marking;
        else Reset();
    }

    internal static string Home()
        => "FIELD SUPPORT\n\nDEFUSE DIAGNOSTIC\nEnter the observations reported by the crew at the bomb.\n\nSTART         Begin a diagnostic\nSTATUS        Current assignment\nINSTRUCTIONS  Defuse instructions\nREPORT        Cut procedure and briefcase code\n\nType DEFUSE to return here from any terminal page.\n";

    private string Prompt()
    {
        var text = new StringBuilder("DEFUSE DIAGNOSTIC\n\n");
        string[] choices;
        switch (_step)
        {
            case Step.Marking:
                text.AppendLine("What marking is on the case?");
                choices = Markings;
                break;
            case Step.Display:
                text.AppendLine("What does the bomb display say?");
                choices = Displays;
                break;
            case Step.Count:
                text.Append("How many wires are visible?\n\nType 3, 4, or 5.\n");
                choices = [];
                break;
            case Step.Wire:
                text.AppendLine($"Wire {_wires.Count + 1} of {_count}, reading LEFT TO RIGHT:");
                choices = Colors;
                break;
            case Step.Review:
                text.AppendLine($"Marking: {_marking}\nDisplay: {_display}\nWires: {_count}");
                text.AppendLine("Left to right: " + string.Join(", ", _wires));
                // Tallies colors in Colors order, listing only those present; wires RED, BLUE, RED
                // give "RED 2, BLUE 1".
                text.AppendLine("Counts: " + string.Join(", ", Colors
                    .Where(c => _wires.Contains(c))
                    .Select(c => $"{c} {_wires.Count(w => w == c)}")));
                text.AppendLine("\nType SUBMIT to obtain the cut procedure and code.");
                choices = [];
                break;
            default:
                return Home();
        }
        // Count and review steps set an empty list, so only their own text appears.
        for (int i = 0; i < choices.Length; i++)
            text.AppendLine($"{i + 1}. {choices[i]}");
        text.Append("\nBACK to correct an answer. CANCEL to leave the form.\n");
        return text.ToString();
    }
}
