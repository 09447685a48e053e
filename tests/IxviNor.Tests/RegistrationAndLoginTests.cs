/*
 * Runs registration, sign-up validation, PIN login, remember-my-pin, fingerprint login, forgotten
 * PIN and blocked-account checks against the fake portal. Start with no folder shows the welcome
 * screen of a new device. Start with a folder from Registered begins at login for that mobile,
 * optionally with extra JSON such as UseBiometrics set to False. Each test reads the screen text
 * returned by Tap, WaitFor or Start. It then checks the portal's accounts, outbox or recorded
 * requests.
 */
using System.Linq;
using Xunit;

namespace IxviNor.Tests
{
    public class RegistrationAndLoginTests : Harness
    {
        /// <summary>
        /// Starts a fresh phone and requests a one-time PIN for the mobile. It reads the PIN back
        /// as the last word of the newest outbox message addressed to that mobile, leaving the app
        /// on the PIN entry screen.
        /// </summary>
        string OneTimePinFor(string mobile)
        {
            var screen = Start();
            Assert.Contains("Welcome to IxviNor, Proceed to sign up.", screen);
            Tap("Okay");
            Type("EnteredMobile", mobile);
            Tap("SEND ONE-TIME PIN");
            Tap("OK");
            return Portal.Outbox.Last(m => m.StartsWith("to " + mobile)).Split(' ').Last();
        }

        /// <summary>
        /// Fills every sign-up field, using the same value for both password and confirmation so
        /// they match.
        /// </summary>
        void FillSignUp(string pin)
        {
            Type("EnteredFirstName", "Nomsa");
            Type("EnteredLastName", "Zulu");
            Type("EnteredEmail", "nomsa@mail.example");
            Type("EnteredPassword", pin);
            Type("EnteredConfirmPassword", pin);
        }

        [Fact]
        public void NewResidentRegistersWithOneTimePinAndLandsOnLogin()
        {
            var pin = OneTimePinFor("0826666666");
            // A wrong PIN is refused first. The correct one must open sign-up showing the mobile.
            Type("EnteredPin", "000000");
            Assert.Contains("is incorrect", Tap("VERIFY"));
            Tap("OK");
            Type("EnteredPin", pin);
            Assert.Contains("SIGN UP: 0826666666", Tap("VERIFY"));
            FillSignUp("654321");
            Tap("TsandCsCheckBox");
            Assert.Contains("Registration successful", Tap("SignUpButton"));
            var login = Tap("OK");
            Assert.Contains("== LoginPage", login);
            // After registration, the login page opens without the welcome prompt, and the portal
            // marks the account confirmed.
            Assert.DoesNotContain("Welcome", login);
            Assert.True(Portal.Data.accounts.Single(a => a.mobile == "0826666666").confirmed);
        }

        [Fact]
        public void SignUpRefusesEachIncompleteFormWithItsOwnAlert()
        {
            var pin = OneTimePinFor("0826666666");
            Type("EnteredPin", pin);
            Tap("VERIFY");
            // Each press of the sign-up button returns the screen, and the first line containing
            // OOPS is taken as the alert. Fields are filled one at a time, so each alert appears
            // in the order the form checks them: names, email, password, confirmation, match,
            // length, then terms.
            string Alert() => Tap("SignUpButton").Split('\n').First(l => l.Contains("OOPS")).Trim();
            Assert.Contains("first name", Alert());
            Tap("OK");
            Type("EnteredFirstName", "Nomsa");
            Assert.Contains("last name", Alert());
            Tap("OK");
            Type("EnteredLastName", "Zulu");
            Assert.Contains("email address", Alert());
            Tap("OK");
            Type("EnteredEmail", "nomsa@mail.example");
            Assert.Contains("Please enter your Password", Alert());
            Tap("OK");
            Type("EnteredPassword", "12345");
            Assert.Contains("Confirm Password", Alert());
            Tap("OK");
            Type("EnteredConfirmPassword", "54321");
            Assert.Contains("do not match", Alert());
            Tap("OK");
            Type("EnteredConfirmPassword", "12345");
            // A matching five-digit "12345" is refused as too short, while the six-digit pair
            // below gets past the length check.
            Assert.Contains("too short", Alert());
            Tap("OK");
            Type("EnteredPassword", "123456");
            Type("EnteredConfirmPassword", "123456");
            Assert.Contains("Terms and Conditions", Alert());
            Tap("OK");
            Assert.Contains("ALERT Terms", Tap("link"));
            // Even with every alert shown and the terms link opened, no account may exist for the
            // number.
            Assert.DoesNotContain(Portal.Data.accounts, a => a.mobile == "0826666666");
        }

        [Fact]
        public void RegisteringANumberThePortalHoldsDeletesAndRegistersItAgain()
        {
            // This mobile already holds a portal account. Registering it again must replace that
            // account, so it ends up with the new first name and PIN.
            var pin = OneTimePinFor("0821111111");
            Type("EnteredPin", pin);
            Tap("VERIFY");
            FillSignUp("246810");
            Tap("TsandCsCheckBox");
            Assert.Contains("Registration successful", Tap("SignUpButton"));
            Assert.Contains("== LoginPage", Tap("OK"));
            var account = Portal.Data.accounts.Single(a => a.mobile == "0821111111");
            Assert.Equal(("Nomsa", "246810"), (account.firstname, account.password));
        }

        [Fact]
        public void ResidentLogsInByPinAndOpensTheShellOnHome()
        {
            Start(Registered("0821111111", ",\"UseBiometrics\":\"False\"", "111111"));
            // An empty PIN is refused before any portal call. The wrong PIN then shows the
            // portal's message, and two dismissals are needed before retrying.
            Assert.Contains("Please Enter a Password", Tap("LOGIN"));
            Tap("OK");
            Type("EnteredPassword", "999999");
            Tap("LOGIN");
            Assert.Contains("Server Message: Invalid username or password", WaitFor("Login Failed"));
            Tap("OK");
            Tap("Okay");
            Type("EnteredPassword", "111111");
            Tap("LOGIN");
            var home = WaitFor("== HomePage");
            Assert.Contains("tile0: entry.png", home);
            // A successful login stores the estate list at once. After WaitIdle it has also stored
            // the metadata containing appLayout and a token, while the PIN is never kept in plain
            // Preferences.
            Assert.Contains("\"id\":\"OH1\"", Phone.OnUi(() => Xamarin.Essentials.Preferences.Get("EstateList", "")));
            Phone.WaitIdle();
            Assert.Contains("appLayout", Phone.OnUi(() => Xamarin.Essentials.Preferences.Get("MetaData0", "")));
            Assert.NotEqual("null", Phone.OnUi(() => Xamarin.Essentials.Preferences.Get("Zero1Token", "null")));
            Assert.Null(Phone.OnUi(() => Xamarin.Essentials.Preferences.Get("password", (string)null)));
        }

        [Fact]
        public void RememberMyPinLogsInByItselfOnTheNextStart()
        {
            var folder = Registered("0821111111", ",\"UseBiometrics\":\"False\"");
            Start(folder);
            Type("EnteredPassword", "111111");
            Tap("RememberMyPin");
            Tap("LOGIN");
            Tap("Okay");
            WaitFor("== HomePage");
            // The same folder is reused after Dispose, so the stored remember-my-pin state carries
            // over and the second start reaches home without typing.
            Phone.Dispose();
            Start(folder);
            WaitFor("== HomePage");
        }

        [Fact]
        public void LoginAlertsForAProfileUsedOnAnotherDeviceAndForANumberWithNoEstate()
        {
            Start(Registered("0825555555", ",\"UseBiometrics\":\"False\""));
            Type("EnteredPassword", "555555");
            Tap("LOGIN");
            // The first number gets Profile Blocked. The second passes login, and after the
            // dismissal it must be told it has no estate.
            WaitFor("Profile Blocked");

            Start(Registered("0824444444", ",\"UseBiometrics\":\"False\""));
            Type("EnteredPassword", "444444");
            Tap("LOGIN");
            Tap("Okay");
            Assert.Contains("0824444444 is not registered with any estate", WaitFor("Profile Not Registered"));
        }

        [Fact]
        public void FingerprintLogsInWhenEnrolledAndAlertsWhenNot()
        {
            // Registered with a PIN and without biometrics turned off, the start waits on the
            // fingerprint sensor. A wrong finger keeps the resident off home, and the right finger
            // logs in.
            var folder = Registered("0821111111", ",\"number\":\"1\"", "111111");
            Assert.Contains("fingerprint sensor: waiting for a finger", Start(folder));
            Do("finger wrong");
            Assert.DoesNotContain("== HomePage", Phone.Screen);
            Do("finger");
            WaitFor("== HomePage");

            var said = new System.Collections.Generic.List<string>();
            // Records every portal request, so the test can show that a fingerprint with no stored
            // PIN sends no signin call and only asks for the password.
            Portal.Said += said.Add;
            Start(Registered("0821111111", ",\"number\":\"1\""));
            Do("finger");
            Assert.Contains("Please login using your password", WaitFor("ALERT Login"));
            Tap("Okay");
            Assert.DoesNotContain(said, r => r.Contains("/signin?"));

            var settings = global::Phone.PhoneSettings.Load(null);
            settings.FingerprintEnrolled = false;
            // When no fingerprint is enrolled, the start must show the biometric failure alert
            // telling the resident to use the PIN.
            Assert.Contains("Biometric Login Failed,Please use pin", Start(Registered("0821111111"), settings));
        }

        [Fact]
        public void ForgotPinMailsThePinToTheResident()
        {
            Start(Registered("0821111111", ",\"UseBiometrics\":\"False\""));
            Tap("I FORGOT MY 6 DIGIT PIN");
            WaitFor("Your password has been emailed to you.");
            // The portal must mail the stored PIN to the resident's email address.
            Assert.Contains("to thandi@mail.example: Your IxviNor PIN is 111111", Portal.Outbox);
        }

        [Fact]
        public void RegisterButtonOpensOtpUnlessTheAccountIsBlocked()
        {
            Start(Registered("0821111111", ",\"UseBiometrics\":\"False\""));
            // An ordinary account opens the OTP page, while the blocked number gets the Account
            // Blocked alert instead.
            Assert.Contains("== OTP", Tap("REGISTER"));

            Start(Registered("0827777777", ",\"UseBiometrics\":\"False\""));
            Assert.Contains("ALERT Account Blocked", Tap("REGISTER"));
        }
    }
}
