using System;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using CSPhone.Controller;
using CSPhone.Model;
using CSPhoneSettings;
using NLog;

namespace CSPhone
{
    /// <summary>
    /// Обработчик ссылки tel: и точного меседжа
    /// </summary>
    public partial class TelHandlerApplication
    {
        private static NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();

        public string Message = "";
        private NMQClient tel_client;
        private Timer timer;
        private bool messageSent;

        /// <summary>
        /// Startup only arms a one-second timer and subscribes to the client; the message is sent
        /// from OnClientStateChanged, and TimerTick decides afterwards whether to quit or show the
        /// error window.
        /// </summary>
        private void Application_Startup(object sender, StartupEventArgs e)
        {
            logger.Info("Handling tel or Skype for Business message: " + Message + " started at " +
                DateTime.Now.ToLongTimeString());

            // waiting for server to connect within second
            timer = new Timer(TimerTick, null, 1000, Timeout.Infinite);

            // try to connect to the server
            try
            {
                tel_client = new NMQClient(SynchronizationContext.Current);
                tel_client.OnStateChanged += OnClientStateChanged;
            }
            catch (Exception ex)
            {
                logger.Error(ex, "Exception in handling tel or Skype for Business message");
            }
        }


        /// <summary>
        /// Runs once on a thread-pool thread, either one second after startup or half a second
        /// after the message was sent (timer.Change). The work is marshalled to the dispatcher because
        /// window creation and Shutdown need the UI thread.
        /// </summary>
        private void TimerTick(Object state)
        {
            // timer functions is being executed in their own thread
            Dispatcher.BeginInvoke(new Action(delegate ()
            {
                // Unsubscribe before disposing so a late state change cannot try to send through a
                // disposed client. tel_client is null when the constructor threw.
                if (tel_client != null)
                {
                    tel_client.OnStateChanged -= OnClientStateChanged;
                    tel_client.Dispose();
                }

                // Quit silently only after a send; otherwise the window below stays open as the
                // main window until the user closes it.
                if (messageSent)
                {
                    Current.Shutdown();
                    return;
                }

                string appName = SettingsMain.Label["AppName"];
                MessageWindow messageWindow = new MessageWindow();
                messageWindow.ErrorPage.Message = "No connection to " + appName +
                    " application. The connection could be blocked or no " + appName + " started.";
                MainWindow = messageWindow;
                MainWindow.Show();
            }), DispatcherPriority.Input);
        }

        private void Application_Exit(object sender, ExitEventArgs e)
        {
            logger.Info("Handling tel or Skype for Business message: " + Message + " exited at " +
                DateTime.Now.ToLongTimeString());
        }

        /// <summary>
        /// The state arrives as a plain string; only the exact value "Connected" triggers sending.
        /// </summary>
        private void OnClientStateChanged(string state)
        {
            logger.Info("Client to server connection state changed to: " + state);
            if (state.Equals("Connected"))
            {
                logger.Info("Handling tel or Skype for Business message: " + Message + " connected at " +
                    DateTime.Now.ToLongTimeString());

                // The prefix tests are case-insensitive; a message matching neither prefix sends
                // nothing but still counts as handled and ends the application.
                if (Message.ToLower().StartsWith(@"tel:"))
                {
                    tel_client.SendNotification(ProtoNotification.CreateBuilder()
                        .SetActionTelNumber(true).SetTelNumber(Message).Build());
                }
                if (Message.ToLower().StartsWith(@"contacts="))
                {
                    tel_client.SendNotification(ProtoNotification.CreateBuilder()
                        .SetActionLyncContacts(true).SetLyncContacts(Message).Build());
                }
                messageSent = true;
                // TimerTick disposes the client, whose socket drops unsent messages (zero linger),
                // so it fires half a second later, once the message has left, not right away.
                timer.Change(500, Timeout.Infinite);
            }
        }
    }
}
