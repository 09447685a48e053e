using System.Linq;
using Xunit;

namespace IxviNor.Tests
{
    public class RegistrationAndLoginTests : Harness
    {
        [Fact]
        public void J1_NewResidentRegistersWithOneTimePinAndLandsOnLogin()
        {
            var screen = Start();
            Assert.Contains("Welcome to IxviNor, Proceed to sign up.", screen);
            Tap("Okay");
            Type("EnteredMobile", "0826666666");
            Tap("SEND ONE-TIME PIN");
            Tap("OK");
            var pin = Portal.Outbox.Last().Split(' ').Last();
            Type("EnteredPin", "000000");
            Assert.Contains("is incorrect", Tap("VERIFY"));
            Tap("OK");
            Type("EnteredPin", pin);
            Assert.Contains("SIGN UP: 0826666666", Tap("VERIFY"));
            Type("EnteredFirstName", "Nomsa");
            Type("EnteredLastName", "Zulu");
            Type("EnteredEmail", "nomsa@mail.example");
            Type("EnteredPassword", "654321");
            Type("EnteredConfirmPassword", "654321");
            Tap("TsandCsCheckBox");
            Assert.Contains("Registration successful", Tap("SignUpButton"));
            var login = Tap("OK");
            Assert.Contains("== LoginPage", login);
            Assert.DoesNotContain("Welcome", login);
            Assert.True(Portal.Data.accounts.Single(a => a.mobile == "0826666666").confirmed);
        }
    }
}
