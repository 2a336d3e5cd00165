 /*
  * Keeps an Entry's text in the shape of a mask. Setting Mask records each non-'X' character and
  * its index. On every text change, the handler cuts input that is longer than the mask and
  * inserts any literal missing at its index. Attaching and detaching add and remove that handler
  * as a pair. Writing entry.Text raises TextChanged again, so the handler runs once more on its
  * own output.
  */
 using System.Collections.Generic;
using Xamarin.Forms;

namespace RalsaVel.Behaviors
{
    public class MaskedBehavior : Behavior<Entry>
    {
        private string _mask = "";

        public string Mask
        {
            get
            {
                return _mask;
            }
            set
            {
                _mask = value;
                // Positions are rebuilt on every set, so they always follow the current mask.
                SetPositions();
            }
        }

        /// <summary>
        /// Null when the mask is empty, which turns masking off; otherwise maps each literal's
        /// index to its character.
        /// </summary>
        private IDictionary<int, char> _positions;

        protected override void OnAttachedTo(Entry entry)
        {
            entry.TextChanged += OnEntryTextChanged;
            base.OnAttachedTo(entry);
        }

        protected override void OnDetachingFrom(Entry entry)
        {
            entry.TextChanged -= OnEntryTextChanged;
            base.OnDetachingFrom(entry);
        }

        private void SetPositions()
        {
            if (string.IsNullOrEmpty(Mask))
            {
                _positions = null;
                return;
            }
            Dictionary<int, char> dictionary = new Dictionary<int, char>();
            for (int i = 0; i < Mask.Length; i++)
            {
                // 'X' is a free slot and any other character is a literal; the mask "XX-XX" gives
                // {2:'-'}.
                if (Mask[i] != 'X')
                {
                    dictionary.Add(i, Mask[i]);
                }
            }
            _positions = dictionary;
        }

        private void OnEntryTextChanged(object sender, TextChangedEventArgs args)
        {
            Entry entry = sender as Entry;
            string text = entry.Text;
            if (string.IsNullOrWhiteSpace(text) || _positions == null) { return; }

            // Only the last character is dropped; the write re-raises TextChanged, and the return
            // lets that pass finish the work.
            if (text.Length > _mask.Length)
            {
                entry.Text = text.Remove(text.Length - 1);
                return;
            }

            foreach (var position in _positions)
            {
                // Only literals within the typed length are inserted; with "XX-XX", typing "123"
                // reaches index 2, finds '3' instead of '-', and becomes "12-3".
                if (text.Length >= position.Key + 1)
                {
                    string maskChar = position.Value.ToString();

                    if (text.Substring(position.Key, 1) != maskChar)
                    {
                        text = text.Insert(position.Key, maskChar);
                    }
                }
            }

            // Writing only on change avoids raising TextChanged when nothing was inserted.
            if (entry.Text != text)
            {
                entry.Text = text;
            }
        }
    }
}
