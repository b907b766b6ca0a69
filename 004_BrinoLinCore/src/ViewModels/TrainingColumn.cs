/*
 * Describes one column of a training list: a key, a header produced on demand, a selector that
 * turns a Training into text, and the current value and visibility. Value and IsVisible raise
 * PropertyChanged only on a real change, so bound views are not notified redundantly.
 */
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using BrinoLin.Model;

namespace BrinoLin.Core.ViewModels
{
    public class TrainingColumn : INotifyPropertyChanged
    {
        private string value;
        private bool isVisible;

        public event PropertyChangedEventHandler PropertyChanged;

        private void RaisePropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        public string Key
        {
            get;
            init;
        }

        /// <summary>
        /// Header texts must follow the currently selected language, therefore a
        /// provider is used instead of a fixed string.
        /// </summary>
        public Func<string> HeaderProvider
        {
            get;
            init;
        }

        /// <summary>
        /// Calls the provider on every read, so reading Header after a language switch yields the
        /// new text. HeaderProvider must be set before Header is read.
        /// </summary>
        public string Header => HeaderProvider();

        public Func<Training, string> ValueSelector
        {
            get;
            init;
        }

        public string Value
        {
            get => value;
            set
            {
                // Equals(object, object) handles null on either side, so setting Value from or to
                // null compares correctly.
                if (Equals(this.value, value))
                {
                    return;
                }

                this.value = value;
                RaisePropertyChanged();
            }
        }

        public bool IsVisible
        {
            get => isVisible;
            set
            {
                if (isVisible == value)
                {
                    return;
                }

                isVisible = value;
                RaisePropertyChanged();
            }
        }
    }
}
