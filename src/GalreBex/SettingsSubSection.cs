/*
 * Base for a titled group of setting cells that converts implicitly into a TableSection. It can
 * disable all its cells at once and later restore each cell's own enabled state.
 */
using System.Collections.Generic;
using System.Linq;

using Microsoft.Maui;
using Microsoft.Maui.Storage;
using Microsoft.Maui.Controls;

namespace GalreBex
{
    public abstract class SettingsSubSection
    {
        public string Title { get; set; }
        protected List<SettingCell> Cells;

        Dictionary<SettingCell, bool> PreviousStates;
        bool _IsEnabled = true;

        protected bool IsEnabled
        {
            get => _IsEnabled;
            set 
            {
                // if the enabled state of this section changes
                if(_IsEnabled != value) 
                {
                    // if we have no stored stated, store the current one and update all others
                    if(PreviousStates == null)
                    {
                        // Records each cell's enabled state before overwriting it. For example,
                        // with A enabled and B disabled, setting false disables both, and setting
                        // true again restores A enabled and B disabled. A cell added twice to
                        // Cells makes ToDictionary throw.
                        PreviousStates = Cells.ToDictionary(cell => cell, cell => cell.IsEnabled);

                        Cells.ForEach(cell => cell.IsEnabled = value);
                    }
                    // otherwise restore the stored states
                    else
                    {
                        foreach(KeyValuePair<SettingCell, bool> kvp in PreviousStates)
                        {
                            kvp.Key.IsEnabled = kvp.Value;
                        }

                        PreviousStates = null;
                    }

                    _IsEnabled = value;
                }
            }
        }

        protected SettingsSubSection()
        {
            Cells = new List<SettingCell>();
        }

        private TableSection AsTableSection()
        {
            TableSection section = new TableSection(Title);

            section.Add(Cells);

            return section;
        }

        /// <summary>
        /// Each conversion builds a new TableSection from the current Title and Cells, so
        /// subclasses set both in their constructors before being converted.
        /// </summary>
        public static implicit operator TableSection(SettingsSubSection settingsSection) => settingsSection.AsTableSection();
    }
}
