using System;
using System.Threading.Tasks;
using Xamarin.Forms;

namespace RalsaVel
{
    public class BufferedTextChangedEntry : NoUnderlineSearchBar
    {
        private DateTime _whenToUpdate;
        
        public event EventHandler BufferedTextChanged;

        public int BufferInMilliseconds { get; set; } = 1000;

        public BufferedTextChangedEntry()
        {
            this.TextChanged += BufferedTextChangedEntry_TextChanged;
        }

        private async void BufferedTextChangedEntry_TextChanged(object sender, Xamarin.Forms.TextChangedEventArgs e)
        {
            // With no subscribers the text change is ignored and no delay starts.
            if (BufferedTextChanged != null)
            {
                // Each change pushes the deadline back; only the handler that set the latest
                // deadline raises the event, so a burst of typing yields one notification. (The
                // delay's timer may end a few ms before the wall clock reaches the deadline.)
                var whenToUpdate = _whenToUpdate = DateTime.Now.AddMilliseconds(BufferInMilliseconds);
                await Task.Delay(BufferInMilliseconds);
                
                if(_whenToUpdate == whenToUpdate)
                {
                    BufferedTextChanged(this, new EventArgs());
                }
            }
        }
    }
}
