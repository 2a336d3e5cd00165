/*
 * Modal page that binds its grid to a survey_po and passes the typed note to NoteAccepted
 * subscribers before closing; cancel closes without raising the event.
 */
using RalsaVel.Models;
using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace RalsaVel
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class NotePage : ContentPage
    {
        survey_po _survey_po;
        public event NoteAcceptedEventHandler NoteAccepted;

        public NotePage(survey_po sp)
        {
            InitializeComponent();
            // Accept stays off until the text holds a non-whitespace character.
            btnAccept.IsEnabled = false;
            _survey_po = sp;
            grd.BindingContext = _survey_po;
        }

        async void btnCancel_Clicked(object sender, EventArgs e)
        {
            await Navigation.PopModalAsync();
        }

        async void btnAccept_Clicked(object sender, EventArgs e)
        {
            // Subscribers run before the page is popped; with none attached, the note is dropped.
            NoteAccepted?.Invoke(this, new NoteAcceptedEventArgs { Note = txtNote.Text });
            await Navigation.PopModalAsync();
        }

        void txtNote_TextChanged(object sender, TextChangedEventArgs e)
        {
            btnAccept.IsEnabled = !string.IsNullOrWhiteSpace(txtNote.Text);
        }

        private void ContentPage_Appearing(object sender, EventArgs e)
        {
            // Focusing on Appearing lets typing start at once.
            txtNote.Focus();
        }
    }
}
