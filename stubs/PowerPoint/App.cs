// Stand-in for PowerPoint: the application object the add-in is handed, with its presentations,
// windows and the events PowerPoint raises as they open, close and come to the front.
using System;
using System.Collections.Generic;
using System.Linq;
using PP = Microsoft.Office.Interop.PowerPoint;

namespace Rensaren.PowerPointStandIn {
    public sealed class App : PP.Application {
        public readonly DeckList Decks = new DeckList();
        /// <summary>The presentation in front, or null with none open.</summary>
        public Deck Active;

        /// <summary>PowerPoint's Undo list, oldest first: each entry the changes it takes back.</summary>
        public readonly List<List<string>> UndoEntries = new List<List<string>>();
        /// <summary>Whether changes still join the entry StartNewUndoEntry began.</summary>
        private bool _entryOpen;

        /// <summary>Read late-bound: the changes made from here on are undone as one entry.</summary>
        public void StartNewUndoEntry() {
            UndoEntries.Add(new List<string>());
            _entryOpen = true;
        }

        /// <summary>A person's own action ends the entry a program began.</summary>
        public void PersonActs() { _entryOpen = false; }

        public void Record(string change) {
            // Outside an entry a program began, each change is an entry of its own.
            if (!_entryOpen) UndoEntries.Add(new List<string>());
            UndoEntries[UndoEntries.Count - 1].Add(change);
        }

        public PP.Presentations Presentations { get { return Decks; } }
        public PP.DocumentWindows Windows { get { return new WindowList(Decks.Items.Select(d => d.Window)); } }

        public PP.Presentation ActivePresentation {
            get {
                // PowerPoint refuses the call when no presentation window is open.
                if (Active == null) throw new InvalidOperationException("No presentation is open.");
                return Active;
            }
        }

        public event PP.EApplication_PresentationOpenEventHandler PresentationOpen;
        public event PP.EApplication_AfterNewPresentationEventHandler AfterNewPresentation;
        public event PP.EApplication_PresentationCloseEventHandler PresentationClose;
        public event PP.EApplication_WindowActivateEventHandler WindowActivate;

        /// <summary>A presentation read from its file comes to the front, as PowerPoint opens one.</summary>
        public void Open(Deck deck, bool isNew) {
            Decks.Items.Add(deck);
            Active = deck;
            if (isNew) { if (AfterNewPresentation != null) AfterNewPresentation(deck); }
            else if (PresentationOpen != null) PresentationOpen(deck);
            if (WindowActivate != null) WindowActivate(deck, deck.Window);
        }

        /// <summary>
        /// PowerPoint says a presentation is closing while it still lists it; the next one in line
        /// comes to the front afterwards.
        /// </summary>
        public void Close(Deck deck) {
            if (PresentationClose != null) PresentationClose(deck);
            Decks.Items.Remove(deck);
            if (Active != deck) return;
            Active = Decks.Items.LastOrDefault();
            if (Active != null && WindowActivate != null) WindowActivate(Active, Active.Window);
        }

        public void Activate(Deck deck) {
            Active = deck;
            if (WindowActivate != null) WindowActivate(deck, deck.Window);
        }
    }
}
