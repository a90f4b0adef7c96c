/*
 * Drives the Park, Home and Setup windows from the main window over a network connection made in
 * the constructor. Dispose unparks if a test left the mount parked and then disconnects, so each
 * test starts unparked on a fresh connection. Each step clicks a button, waits for the form or
 * message box it opens, and checks the outcome both in the window's controls and through Impl.
 */
using System;
using System.Threading;
using System.Windows.Forms;
using ASCOM.TMount;
using Xunit;

namespace TMount.Tests
{
    /// <summary>
    /// The Park, Home and Setup windows opened from the main window.
    /// </summary>
    public class DialogTests : IDisposable
    {
        public DialogTests()
        {
            TestApp.Start();
            TestApp.ConnectNetwork();
        }

        public void Dispose()
        {
            if (TestApp.Impl.IsPark())
            {
                TestApp.Impl.Unpark();
            }
            TestApp.Disconnect();
        }

        [Fact]
        public void ParkMarksTheWindowParkedAndSetParkIsRefusedWhileParked()
        {
            Button park = TestApp.Find<Button>(TestApp.Window, "btnPark");
            TestApp.Click(TestApp.Window, "btnPark");
            TestApp.Click(TestApp.WaitForm<ParkEvent>(), "btn_Park");
            // The caption change, Impl's park state and the button being enabled again are each
            // waited for, since they need not arrive together.
            TestApp.WaitUntil(() => TestApp.Ui(() => park.Text) == "Unpark");
            TestApp.WaitUntil(() => TestApp.Impl.IsPark());
            TestApp.WaitUntil(() => TestApp.Ui(() => park.Enabled));

            // A second ParkEvent is shown directly on the UI thread. With the mount parked, its
            // SetPark button must refuse, and the form still being visible after the click is how
            // that refusal is seen.
            ParkEvent again = TestApp.Ui(() =>
            {
                var form = new ParkEvent();
                form.Show(TestApp.Window);
                return form;
            });
            TestApp.Ui(() => TestApp.Find<Button>(again, "btn_SetPark").PerformClick());
            Assert.True(TestApp.Ui(() => again.Visible));
            TestApp.Ui(() => again.Close());

            // Clicking the main button while parked unparks, and its caption returns to Park.
            TestApp.Click(TestApp.Window, "btnPark");
            TestApp.WaitUntil(() => TestApp.Ui(() => park.Text) == "Park");
            Assert.False(TestApp.Impl.IsPark());
        }

        [Fact]
        public void HomeGoesFindsAndSetsHome()
        {
            // AtHome is cleared on the test mount before each move, so the wait can only pass once
            // the mount reports home again.
            TestApp.Mount.AtHome = false;
            TestApp.Click(TestApp.Window, "btnHome");
            TestApp.Click(TestApp.WaitForm<HomeEvent>(), "bt_GoHome");
            TestApp.WaitUntil(() => TestApp.Impl.AtHome());

            TestApp.Mount.AtHome = false;
            TestApp.Click(TestApp.Window, "btnHome");
            TestApp.Click(TestApp.WaitForm<HomeEvent>(), "bt_FindHome");
            // The first message box is answered with OK. The second, carrying the find-home
            // success text, may take up to 30 seconds to appear.
            TestApp.AnswerMessageBox("OK");
            Assert.Contains(GUtil.fromid("findhomesuccess"), TestApp.AnswerMessageBox(timeoutMs: 30000));
            TestApp.WaitUntil(() => TestApp.Ui(() => Application.OpenForms["HomeEvent"]) == null);

            TestApp.Click(TestApp.Window, "btnHome");
            TestApp.Click(TestApp.WaitForm<HomeEvent>(), "bt_SetHome");
            Assert.Contains(GUtil.fromid("sets"), TestApp.AnswerMessageBox());
        }

        [Fact]
        public void SetupShowsTheMountsSiteAndTimeUntilClosed()
        {
            TestApp.Click(TestApp.Window, "btnSetup");
            Setup setup = TestApp.WaitForm<Setup>();
            string latitude = TestApp.Impl.GetLati();
            TestApp.WaitUntil(() => TestApp.Ui(() => TestApp.Find<NightTextBox>(setup, "textLatitude").Text) == latitude);
            Assert.Equal(TestApp.Impl.GetTimeZone().TrimEnd('#'), TestApp.Ui(() => TestApp.Find<NightTextBox>(setup, "textTimeZone").Text));
            Assert.Matches(@"^\d\d/\d\d/\d\d$", TestApp.Ui(() => TestApp.Find<NightTextBox>(setup, "textDate").Text));

            // The query thread is taken before the close so it can be checked afterwards; closing
            // must both clear Setup.Instance and end that thread.
            Thread query = setup.FreshUiThrd_;
            TestApp.Ui(() => setup.Close());
            Assert.Null(Setup.Instance);
            Assert.False(query.IsAlive);
        }
    }
}
