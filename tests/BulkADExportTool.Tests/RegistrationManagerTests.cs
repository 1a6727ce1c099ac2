/*
 * Tests RegistrationManager's trial and registration state, kept under HKCU\Software in a key
 * named by the product GUID. xUnit creates a new instance for each test, so each test gets its own
 * random GUID key, and Dispose deletes that key afterwards. The tests cover the trial start date
 * written on first look, expiry of an old start date, and the refusal of an unknown code.
 */
using System;
using System.Globalization;
using Microsoft.Win32;
using SystemLibrary;
using Xunit;

namespace BulkADExportTool.Tests
{
    public class RegistrationManagerTests : IDisposable
    {
        private class TestCodes : ProductRegisterCodes
        {
            public TestCodes()
            {
                // Registers a single code, so the code tried below is not in the list.
                m_productGuids.Add("test-code-of-this-test", 1);
            }
        }

        private readonly string m_productGuid = Guid.NewGuid().ToString();

        public void Dispose()
        {
            // Passing false means a key that was never created causes no exception.
            Registry.CurrentUser.DeleteSubKeyTree(@"Software\" + m_productGuid, false);
        }

        [Fact]
        public void FirstLookStartsTheTrial()
        {
            RegistrationManager manager = new RegistrationManager(m_productGuid);
            Assert.Equal(REGISTRATION_STATUS.TrialPeriod, manager.GetRegistrationStatus());
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(@"Software\" + m_productGuid))
            {
                // The first status query is expected to store today's date in invariant yyyy-MM-dd
                // form.
                Assert.Equal(DateTime.Today.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture), key.GetValue("TrialStart"));
            }
        }

        [Fact]
        public void TrialStartedMoreThan30DaysBackIsExpired()
        {
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(@"Software\" + m_productGuid))
            {
                // Writing the start date in the same format that the manager stores puts the trial
                // 31 days back.
                key.SetValue("TrialStart", DateTime.Today.AddDays(-31).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
            }
            Assert.Equal(REGISTRATION_STATUS.Expired, new RegistrationManager(m_productGuid).GetRegistrationStatus());
        }

        [Fact]
        public void CodeNotInTheListIsRefusedAndNothingIsStored()
        {
            RegistrationManager manager = new RegistrationManager(m_productGuid);
            Assert.False(manager.RegisterProduct("f38d2d80-0000-0000-0000-000000000000", new TestCodes()));
            // After a refused code, the status stays TrialPeriod and no RegistrationCode value is
            // written.
            Assert.Equal(REGISTRATION_STATUS.TrialPeriod, manager.GetRegistrationStatus());
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(@"Software\" + m_productGuid))
            {
                Assert.Null(key.GetValue("RegistrationCode"));
            }
        }
    }
}
