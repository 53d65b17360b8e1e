using System;
using System.Globalization;
using System.IO;
using Elrelio.Client.Data;
using Elrelio.Client.Services.Location;
using Elrelio.Start;
using UnityEngine;
using Xunit;

namespace Elrelio.Client.Tests
{
    /// <summary>Job 13: the location report with the public IP and the OS's location.</summary>
    public class LocationTests
    {
        private readonly ScenePlayer player = ScenePlayer.Shared;

        [Fact]
        public void TheReportCarriesThePublicIpAndTheAllowedLocation()
        {
            var location = player.Do(() => player.Scene.Root.GetComponentsInChildren<LocationServiceManager>(true)[0]);
            // Read on the player thread, since the culture is per thread and the report is built
            // there.
            CultureInfo culture = player.Do(() => CultureInfo.CurrentCulture);
            player.Do(() =>
            {
                // Where the decimal separator is a comma, the report still carries points.
                CultureInfo.CurrentCulture = new CultureInfo("de-DE");
                Native.MNT_StandIn_AnswerPermission("location", 1);
                Native.MNT_StandIn_DeliverLocation(48.8566, 2.3522);
                // Focus makes the app query the permission again and pick up the answer set above.
                StandInPlayer.SendApplicationFocus(true);
            });
            try
            {
                Assert.True(player.WaitFor(() => player.Scene.Permissions.LocationPermission.GrantStatus == GrantStatus.Allowed));
                // The next interval's check, now.
                player.Do(() => SceneTools.Set(location, "nextUpdateTime", 0d));
                string sensorLog = Path.Combine(Environment.GetEnvironmentVariable("ELRELIO_STATE"), "sensor.log");
                // Under de-DE, 48.8566 formatted by culture would read "48,8566"; the expected
                // body needs the points.
                Assert.True(player.WaitFor(() => File.ReadAllText(sensorLog).Contains(
                    "POST /Hermes/api/IpAddresses/Add -> 200 {\"IpAddressV4\":\"203.0.113.24\",\"IpSource\":3,\"Latitude\":\"48.8566\",\"Longitude\":\"2.3522\"}")));
            }
            finally
            {
                player.Do(() =>
                {
                    CultureInfo.CurrentCulture = culture;
                    // -1 puts the permission back to not asked for later tests; the focus makes
                    // the app query it again.
                    Native.MNT_StandIn_AnswerPermission("location", -1);
                    StandInPlayer.SendApplicationFocus(true);
                });
            }
        }
    }
}
