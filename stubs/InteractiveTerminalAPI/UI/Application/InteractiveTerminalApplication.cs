// Stands in for the Interactive Terminal API plug-in (InteractiveTerminalAPI): an interactive page, a title and entries the player picks on the terminal.
using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;

namespace InteractiveTerminalAPI.UI.Application
{
    public abstract class InteractiveTerminalApplication : MonoBehaviour
    {
        private readonly List<KeyValuePair<string, Action>> entries = new List<KeyValuePair<string, Action>>();
        private TerminalNode page;
        protected Terminal terminal;
        protected string title = string.Empty;

        /// <summary>Sets the title and adds the entries; runs each time the page is shown.</summary>
        public abstract void Initialization();

        protected void AddEntry(string label, Action onSelect) => entries.Add(new KeyValuePair<string, Action>(label, onSelect));

        /// <summary>The player picks entry <paramref name="index"/>: its action runs and the page shows again.</summary>
        public void Select(int index)
        {
            if (index >= 0 && index < entries.Count) entries[index].Value();
            if (terminal != null) terminal.LoadNewNode(Show());
        }

        internal TerminalNode Open(Terminal terminal)
        {
            this.terminal = terminal;
            return Show();
        }

        private TerminalNode Show()
        {
            entries.Clear();
            Initialization();
            if (page == null)
            {
                page = ScriptableObject.CreateInstance<TerminalNode>();
                page.name = GetType().Name;
                page.clearPreviousText = true;
            }
            var text = new StringBuilder("\n").Append(title).Append("\n\n");
            for (int i = 0; i < entries.Count; i++) text.Append(i + 1).Append(". ").Append(entries[i].Key).Append('\n');
            page.displayText = text.Append('\n').ToString();
            return page;
        }
    }
}
