/*
 * Exposes a command that opens ChangePasswordPage as an animated modal page over the current
 * Shell.
 */
using System;
using System.Windows.Input;
using IxviNor.Views;
using Xamarin.Forms;

namespace IxviNor.ViewModels
{
    public class ProfileViewModel : BaseViewModel
    {
        /// <summary>
        /// The protected setter lets subclasses replace the command.
        /// </summary>
        public ICommand ChangePasswordTapped { protected set; get; }

        public ProfileViewModel()
        {
            ChangePasswordTapped = new Command(async () => await ChangePassword());
        }

        public async System.Threading.Tasks.Task ChangePassword()
        {
            ChangePasswordPage changePasswordPage = new ChangePasswordPage();
            await Shell.Current.Navigation.PushModalAsync(changePasswordPage, true);
        }
    }
}
