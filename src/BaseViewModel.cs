/*
 * Base for view models that notify WPF bindings of changes. Derived classes call OnPropertyChanged
 * with a property name after changing a value, and implement Destroy for when they are removed
 * from a collection.
 */
using System.ComponentModel;
using System.Diagnostics;

namespace EyefinityPro
{
    /// <summary>
    /// Normal WPF Base ORM view model.
    /// </summary>
    public abstract class BaseViewModel : INotifyPropertyChanged
    {
        /// <summary>
        /// Used when something is deleted from the ObservableCollection.
        /// </summary>
        public abstract void Destroy();

        protected BaseViewModel()
        {
        }

        [Conditional("DEBUG")]
        [DebuggerStepThrough]
        private void VerifyPropertyName(string propertyName)
        {
            var myPropInfo = TypeDescriptor.GetProperties(this)[propertyName];
        }

        #region INotifyPropertyChanged Members

        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged(string propertyName)
        {
            // Copying the delegate first means a handler removed on another thread after the null
            // check cannot leave a null to invoke; with no subscribers, nothing is raised.
            PropertyChangedEventHandler handler = this.PropertyChanged;
            if (handler != null)
            {
                PropertyChangedEventArgs e = new PropertyChangedEventArgs(propertyName);
                handler(this, e);
            }
        }

        #endregion
    }
}
