/*
 * Checks that a LocalWorkHoursData record survives serialization followed by CryptoHelper
 * encryption and the reverse, and that Decrypt refuses text that Encrypt did not make.
 */
using System;
using System.Collections.Generic;
using DALNEMEX.Core;
using Newtonsoft.Json;
using Xunit;

namespace DALNEMEX.Tests
{
    /// <summary>
    /// The encrypted format of WorkHours.cynotor, which the 30-second save writes and the resume
    /// at clock-in and the sync read back.
    /// </summary>
    public class WorkHoursFileTests
    {
        [Fact]
        public void SavedRecordReadsBackWithItsDaysAndTotal()
        {
            var record = new LocalWorkHoursData
            {
                Email = "worker@example.com",
                DaysWorkHours = new Dictionary<string, DayWorkHours>
                {
                    ["2026-12-10"] = new DayWorkHours { Date = "2026-12-10", StartTime = "09:00:00 AM", EndTime = "05:00:00 PM", WorkingTime = "08:00:00" },
                    ["2026-12-11"] = new DayWorkHours { Date = "2026-12-11", StartTime = "10:15:00 AM", EndTime = "12:45:30 PM", WorkingTime = "02:30:30" },
                },
                TotalWorkTime = "10:30:30"
            };

            // Same path as the saved file: JSON first, then encryption, and the reverse to read it
            // back.
            string encrypted = CryptoHelper.Encrypt(JsonConvert.SerializeObject(record));
            var readBack = JsonConvert.DeserializeObject<LocalWorkHoursData>(CryptoHelper.Decrypt(encrypted));

            // The output must stay on one line, since each backup line holds one record, and the
            // email must not appear in clear text.
            Assert.DoesNotContain("\n", encrypted);
            Assert.DoesNotContain("worker", encrypted);
            Assert.Equal(record.Email, readBack.Email);
            Assert.Equal(record.TotalWorkTime, readBack.TotalWorkTime);
            // Comparing the days as JSON checks every field of each day without relying on how
            // DayWorkHours compares.
            Assert.Equal(JsonConvert.SerializeObject(record.DaysWorkHours), JsonConvert.SerializeObject(readBack.DaysWorkHours));
        }

        [Fact]
        public void TextNotMadeByEncryptIsRefused()
        {
            // A plain JSON file, and an encrypted one with one character changed.
            string encrypted = CryptoHelper.Encrypt("{\"Email\":\"worker@example.com\"}");
            // The first Base64 character encodes the first nonce byte, so changing it makes the
            // tag check fail during decryption.
            string altered = (encrypted[0] == 'A' ? "B" : "A") + encrypted.Substring(1);

            // Plain JSON is not valid Base64, so it fails before any decryption.
            Assert.ThrowsAny<Exception>(() => CryptoHelper.Decrypt("{\"Email\":\"worker@example.com\"}"));
            Assert.ThrowsAny<Exception>(() => CryptoHelper.Decrypt(altered));
        }
    }
}
