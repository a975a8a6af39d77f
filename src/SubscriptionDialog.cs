/*
 * Two WinForms dialogs run a USD 10 monthly subscription against a remote server.
 * SubscriptionDialog takes a call sign and credentials, or reuses an unexpired login, and Checkout
 * then works through a fixed sequence: server health, register or log in, register the station,
 * read paidUntil, and request a recurring subscription. If the server reports the subscription
 * already paid, the dialog confirms at once; otherwise it opens the returned checkout URL and
 * polls billing status. SubscriptionManagementDialog shows account and billing state, opens
 * SubscriptionDialog or AccountSettingsDialog, and cancels renewal. After every await, both
 * dialogs check IsDisposed before they touch any control.
 */
namespace JalneNo {
using System;
using System.Drawing;
using System.Net.Mail;
using System.Threading.Tasks;
using System.Windows.Forms;

internal sealed class SubscriptionDialog : ChromeDialog {
  private readonly TextBox callSign=new TextBox{MaxLength=50};
  private readonly TextBox username=new TextBox{MaxLength=40};
  private readonly TextBox email=new TextBox{MaxLength=254};
  private readonly TextBox password=new TextBox{UseSystemPasswordChar=true, MaxLength=128};
  private readonly CheckBox newAccount=new CheckBox{Text="Create a new account"};
  private readonly Label callSignLabel=new Label{Text="Call Sign"};
  private readonly Label usernameLabel=new Label{Text="Username"};
  private readonly Label emailLabel=new Label{Text="Recovery email"};
  private readonly Label passwordLabel=new Label{Text="Password"};
  /// <summary>
  /// Shown in place of the credential rows, and only while an unexpired login is held.
  /// </summary>
  private readonly Label accountNote=new Label{Text="You're signed in. This purchase will be added to your account.",ForeColor=Color.LightSkyBlue,BackColor=Color.FromArgb(22,32,38),Padding=new Padding(8,5,8,3)};
  /// <summary>
  /// Checkout replaces this text when the account is already paid for more than an hour ahead.
  /// </summary>
  private readonly Label total=new Label{Text="USD 10 today, then USD 10 automatically every month until you cancel.",ForeColor=Color.White,BackColor=Color.FromArgb(22,32,38),Padding=new Padding(8,6,8,4)};
  private readonly Label paymentNote=new Label{Text="Secure checkout opens in PayPal. Cancel anytime in Manage Subscription."};
  private readonly Label status=new Label{ForeColor=Color.LightSkyBlue,AutoEllipsis=true};
  private readonly Button pay=new Button{Text="Subscribe — USD 10/month"};
  private readonly Button close=new Button{Text="Close"};
  private readonly RemoteOptions options;
  /// <summary>
  /// Null until the user signs in. Editing the username or toggling newAccount clears it, so the
  /// next checkout authenticates again with what was typed.
  /// </summary>
  internal RemoteLogin Login {get;private set;}
  /// <summary>
  /// Trimmed and lowercased, and this is the value sent to the register and login endpoints.
  /// </summary>
  internal string Username { get { return username.Text.Trim().ToLowerInvariant(); } }
  internal string CallSign { get { return callSign.Text.Trim(); } }
  /// <summary>
  /// With the 5 second delay in WaitForPayment, 60 attempts poll for about five minutes.
  /// </summary>
  private const int PaymentCheckAttempts=60;
  /// <summary>
  /// True for the whole of Checkout, which makes CanStartCheckout return false so a second click
  /// cannot start a parallel checkout.
  /// </summary>
  private bool checkoutBusy;

  internal SubscriptionDialog(RemoteOptions selected,RemoteLogin login) {
    options=selected; Login=login;
    SubscriptionUi.Style(this,"DALTELIN - Subscribe",575);
    // The call sign falls back to the username when the station name is blank or equals "Mercury
    // LUX".
    username.Text=selected.Username; callSign.Text=string.IsNullOrWhiteSpace(selected.StationName)||selected.StationName=="Mercury LUX"?selected.Username:selected.StationName;
    ContentPanel.Controls.Add(accountNote); ContentPanel.Controls.Add(newAccount);
    AddAccountRow(callSignLabel,callSign); AddAccountRow(usernameLabel,username); AddAccountRow(emailLabel,email); AddAccountRow(passwordLabel,password);
    total.Bounds=new Rectangle(20,0,515,68); ContentPanel.Controls.Add(total);
    paymentNote.Bounds=new Rectangle(20,0,515,24); ContentPanel.Controls.Add(paymentNote);
    pay.Bounds=new Rectangle(20,0,330,34); close.Bounds=new Rectangle(365,0,170,34); ContentPanel.Controls.Add(pay); ContentPanel.Controls.Add(close); status.Bounds=new Rectangle(20,0,515,44); ContentPanel.Controls.Add(status);
    // The new-account box starts checked only when no login was passed in.
    newAccount.Checked=login==null;
    UpdateAccountLayout();
    // Toggling the box drops any session and unlocks the password field; the email field is needed
    // only when creating an account.
    newAccount.CheckedChanged+=delegate { Login=null; password.Enabled=true; email.Enabled=newAccount.Checked; UpdateAccountLayout(); };
    email.Enabled=newAccount.Checked;
    // Typing in the username discards a supplied session, because its token belongs to the old
    // name.
    username.TextChanged+=delegate { if(Login!=null){Login=null;password.Enabled=true;UpdateAccountLayout();} UpdatePayButton(); };
    callSign.TextChanged+=delegate { UpdatePayButton(); }; password.TextChanged+=delegate { UpdatePayButton(); }; email.TextChanged+=delegate { UpdatePayButton(); }; newAccount.CheckedChanged+=delegate { UpdatePayButton(); };
    // With a supplied login, the session token replaces the password, so the field stays locked.
    password.Enabled=login==null;
    pay.FlatStyle=FlatStyle.Flat; pay.UseVisualStyleBackColor=false; pay.FlatAppearance.BorderSize=1;
    // Checkout catches its own exceptions, so this async handler does not throw into the UI loop.
    pay.Click+=async delegate {
      await Checkout();
    };
    close.Click+=delegate { Close(); };
    // Clears the typed password and email when the dialog closes.
    FormClosed += delegate { password.Clear(); email.Clear(); };
  }

  /// <summary>
  /// Rows are added at y=0; UpdateAccountLayout sets their real positions.
  /// </summary>
  private void AddAccountRow(Label label,Control control) {
    label.Bounds=new Rectangle(20,0,165,27); control.Bounds=new Rectangle(185,0,350,29);
    ContentPanel.Controls.Add(label); ContentPanel.Controls.Add(control);
  }

  private void UpdateAccountLayout() {
    // Expires is in Unix milliseconds. Worked layout: signed in gives total at y=63, pay at 177,
    // status at 221 and a height of 276; creating an account puts total at 223, pay at 381 and
    // gives a height of 436.
    var y=18; var loggedIn=Login!=null&&Login.Expires>DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
    var creating=!loggedIn&&newAccount.Checked;
    accountNote.Visible=loggedIn; newAccount.Visible=callSignLabel.Visible=callSign.Visible=usernameLabel.Visible=username.Visible=passwordLabel.Visible=password.Visible=!loggedIn;
    emailLabel.Visible=email.Visible=!loggedIn;
    if(loggedIn) { accountNote.Bounds=new Rectangle(20,y,515,34); y+=45; }
    else {
      newAccount.Bounds=new Rectangle(185,y,350,26); y+=37;
      PositionAccountRow(callSignLabel,callSign,y); y+=42;
      PositionAccountRow(usernameLabel,username,y); y+=42;
      emailLabel.Visible=email.Visible=creating; if(creating) { PositionAccountRow(emailLabel,email,y); y+=42; }
      // The same password box is relabelled for registration versus login.
      passwordLabel.Text=creating?"Create password":"Password"; PositionAccountRow(passwordLabel,password,y); y+=42;
    }
    total.Bounds=new Rectangle(20,y,515,68); y+=80; paymentNote.Bounds=new Rectangle(20,y,515,24); y+=34;
    pay.Bounds=new Rectangle(20,y,330,34); close.Bounds=new Rectangle(365,y,170,34); y+=44;
    status.Bounds=new Rectangle(20,y,515,42);
    // The dialog height follows the last row, which lets the form shrink or grow as rows toggle.
    ContentSize=new Size(560,y+55);
    // Visibility and login state changed, so button availability is recomputed.
    UpdatePayButton();
  }

  private static void PositionAccountRow(Label label,Control control,int y) {
    label.Visible=control.Visible=true;
    label.Bounds=new Rectangle(20,y+3,165,27); control.Bounds=new Rectangle(185,y,350,29);
  }

  private bool CanStartCheckout() {
    // A call sign is required even with a valid session, because a station is registered under it.
    if(checkoutBusy||string.IsNullOrWhiteSpace(CallSign))return false;
    if(Login!=null&&Login.Expires>DateTimeOffset.UtcNow.ToUnixTimeMilliseconds())return true;
    if(string.IsNullOrWhiteSpace(Username)||string.IsNullOrWhiteSpace(password.Text))return false;
    // An existing-account login needs no email.
    if(!newAccount.Checked)return true;
    try {
      var address=new MailAddress(email.Text.Trim());
      return address.Address==email.Text.Trim();
    } catch { return false; }
  }

  private void UpdatePayButton() {
    var enabled=CanStartCheckout();
    pay.Enabled=enabled;
    // Blue when usable and dark grey when not, because a flat button does not grey itself out.
    pay.BackColor=enabled?Color.FromArgb(0,112,186):Color.FromArgb(24,34,40);
    pay.ForeColor=enabled?Color.White:Color.Gray;
    pay.FlatAppearance.BorderColor=enabled?Color.DeepSkyBlue:Color.DimGray;
  }

  private async Task Checkout() {
    // Checked again here because the fields may have changed since the button was last enabled.
    if(!CanStartCheckout())return;
    checkoutBusy=true;
    UpdatePayButton();
    // Inputs stay locked while requests are in flight; the finally block unlocks them.
    newAccount.Enabled=username.Enabled=password.Enabled=email.Enabled=callSign.Enabled=false;
    try {
      // These checks repeat CanStartCheckout, but they throw, so the catch shows a specific
      // message in status.
      if(string.IsNullOrWhiteSpace(CallSign))throw new InvalidOperationException("Enter your Call Sign.");
      if(newAccount.Checked) {
        var address=new MailAddress(email.Text.Trim());
        if(address.Address!=email.Text.Trim())throw new InvalidOperationException("Enter a valid recovery email address.");
      }
      using(var api=new RemoteApi(options.Server)) {
        // Health is checked first so that an unconfigured billing setup stops the process before
        // any account is created.
        var health=await api.Request("health",null);
        // The dialog may have been closed during the request. Returning here skips further
        // requests and all control updates.
        if(IsDisposed)return;
        if(RemoteJson.Text(health,"billing")=="not-configured")
          throw new InvalidOperationException("Payments are not activated yet. Existing pilot access remains available.");
        // Authentication happens only without an unexpired session, and the checkbox picks
        // register or login. The trimmed email is sent either way.
        if(Login==null||Login.Expires<=DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()) {
          var auth=await api.Request(newAccount.Checked?"auth/register":"auth/login",new{username=Username,password=password.Text,email=email.Text.Trim()});
          if(IsDisposed)return;
          // Once Login is set, the finally block leaves the password field disabled.
          Login=SubscriptionUi.Parse(auth); password.Clear();
        }
        // The station is registered under CallSign, and the id it returns is stored on the current
        // Login.
        var station=await api.Request("stations",new{name=CallSign},Login.Token);
        if(IsDisposed)return;
        Login.StationId=RemoteJson.Text(station,"id");
        var account=await api.Request("account",null,Login.Token);
        if(IsDisposed)return;
        Login.PaidUntil=RemoteJson.Number(account,"paidUntil");
        var priorPaidUntil=Login.PaidUntil;
        // Access counts as already paid when paidUntil is more than 3,600,000 ms (one hour) past
        // now; paid until tomorrow gives true, paid until 30 minutes from now gives false.
        var accessAlreadyPaid=priorPaidUntil>DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()+3600000;
        total.Text=accessAlreadyPaid
          ?"USD 10/month starts after your current paid access ends. You will not be charged again for time already paid."
          :"USD 10 today, then USD 10 automatically every month until you cancel.";
        // A true "paid" flag in the reply means payment was confirmed at once and no browser
        // checkout is needed.
        var payment=await api.Request("billing/subscribe",new{months=1,sale=true,recurring=true},Login.Token);
        if(IsDisposed)return;
        if(RemoteJson.Flag(payment,"paid")) {
          status.Text="Payment confirmed. Your account access has been updated.";
          ShowPaymentConfirmation(false,priorPaidUntil);
          return;
        }
        SubscriptionUi.OpenCheckout(RemoteJson.Text(payment,"url"),options.Server);
        status.Text="PayPal opened in your browser. Complete checkout there, then return to this window. Mercury will verify payment automatically.";
        // The api instance stays open inside the using block until polling finishes.
        await WaitForPayment(api,priorPaidUntil,accessAlreadyPaid);
      }
    } catch(Exception ex) { if(!IsDisposed)status.Text=ex.Message; }
      finally {
        // Unlocks the inputs after success or failure; the password stays locked whenever a login
        // is held.
        if(!IsDisposed) {
          checkoutBusy=false;
          newAccount.Enabled=username.Enabled=callSign.Enabled=true;
          password.Enabled=Login==null;
          email.Enabled=newAccount.Checked;
          UpdatePayButton();
        }
      }
  }

  /// <summary>
  /// Polls billing status until the subscription shows as approved and account access is confirmed,
  /// or until the attempts run out.
  /// </summary>
  private async Task WaitForPayment(RemoteApi api,long priorPaidUntil,bool accessAlreadyPaid) {
    var approvalSeen=false;
    for(var attempt=0;attempt<PaymentCheckAttempts;attempt++) {
      await Task.Delay(TimeSpan.FromSeconds(5));
      if(IsDisposed)return;
      try {
        var billing=await api.Request("billing/status",null,Login.Token);
        if(IsDisposed)return;
        // Approval means the billing status reports canManage and a renewal value of "On".
        if(RemoteJson.Flag(billing,"canManage")&&RemoteJson.Text(billing,"renewal")=="On") {
          approvalSeen=true;
          var account=await api.Request("account",null,Login.Token);
          if(IsDisposed)return;
          Login.PaidUntil=RemoteJson.Number(account,"paidUntil");
          // With prior 0 and a new paidUntil 30 days out, this is true. An unchanged paidUntil
          // fails unless access was already paid.
          var newAccessConfirmed=Login.PaidUntil>DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()
            &&(accessAlreadyPaid||Login.PaidUntil>priorPaidUntil);
          // When access was already paid no charge is expected, so approval alone is enough to
          // confirm.
          if(accessAlreadyPaid||newAccessConfirmed) {
            ShowPaymentConfirmation(accessAlreadyPaid,priorPaidUntil,RemoteJson.Text(billing,"nextBilling"));
            return;
          }
          status.Text="PayPal approved your subscription. Mercury is syncing the payment and access; do not pay again.";
        }
      } catch(Exception ex) {
        if(IsDisposed)return;
        status.Text="Checking PayPal payment… " + ex.Message;
      }
      // Until approval is seen, each pass ends on the waiting text; after that, the syncing text
      // stays.
      if(!IsDisposed&&!approvalSeen)status.Text="Waiting for PayPal to confirm. Keep this window open; do not submit another payment.";
    }
    // After about five minutes the final text depends on whether approval was ever seen, and it
    // warns against paying twice in both cases.
    if(!IsDisposed)status.Text=approvalSeen
      ?"PayPal approved your subscription, but account access is still syncing. Do not pay again. Close this dialog and choose Manage Subscription → Refresh in a few minutes."
      :"PayPal has not confirmed the checkout yet. Do not pay again. If PayPal showed success, close this dialog and choose Manage Subscription → Refresh in a few minutes.";
  }

  private void ShowPaymentConfirmation(bool accessAlreadyPaid,long priorPaidUntil,string nextBilling="") {
    // PaidUntil is formatted as a local date when it lies in the future, and shown as "not active
    // yet" otherwise.
    var paidThrough=Login.PaidUntil>DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()
      ?DateTimeOffset.FromUnixTimeMilliseconds(Login.PaidUntil).ToLocalTime().ToString("MMMM d, yyyy")
      :"not active yet";
    // The start date is taken from nextBilling when it parses, and from priorPaidUntil otherwise.
    var message=accessAlreadyPaid
      ?"Your monthly subscription is confirmed. No new charge was made today because you already have paid access. Automatic billing of USD 10/month is set to begin around " +
        (!DateTimeOffset.TryParse(nextBilling,out var nextBillingDate)
          ?DateTimeOffset.FromUnixTimeMilliseconds(priorPaidUntil).ToLocalTime().ToString("MMMM d, yyyy")
          :nextBillingDate.ToLocalTime().ToString("MMMM d, yyyy")) +
        ". Your current access is paid through " + paidThrough + "."
      :"Your payment and monthly subscription are confirmed. Remote access is active through " + paidThrough +
        ". USD 10 will be charged automatically each month until you cancel in Manage Subscription.";
    MessageBox.Show(this,message,accessAlreadyPaid?"Subscription confirmed":"Payment confirmed",
      MessageBoxButtons.OK,MessageBoxIcon.Information);
    // The modal message box can outlive the form, so the OK result is set and the dialog closed
    // only if it still exists.
    if(!IsDisposed) {
      DialogResult=DialogResult.OK;
      Close();
    }
  }
}

/// <summary>
/// Shows account and billing state and lets the user renew, cancel renewal or change account
/// settings with the login it was given.
/// </summary>
internal sealed class SubscriptionManagementDialog : ChromeDialog {
  private readonly RemoteOptions options;
  private readonly RemoteLogin login;
  private readonly Label summary=new Label();
  private readonly Label status=new Label{ForeColor=Color.LightSkyBlue};
  private readonly Button add=new Button{Text="Subscribe / Renew"};
  private readonly Button cancelRenewal=new Button{Text="Cancel Subscription"};
  private readonly Button refresh=new Button{Text="Refresh"};

  internal SubscriptionManagementDialog(RemoteOptions selected,RemoteLogin session) {
    options=selected; login=session;
    SubscriptionUi.Style(this,"DALTELIN - Manage Subscription",355);
    summary.Bounds=new Rectangle(20,20,515,130); ContentPanel.Controls.Add(summary);
    ContentPanel.Controls.Add(new Label{Text="USD 10 today, then USD 10 each month until cancelled.\nManage renewal here; access remains through the paid date.",Bounds=new Rectangle(20,150,515,42)});
    var account=new Button{Text="Manage Account",Bounds=new Rectangle(20,197,515,30)}; ContentPanel.Controls.Add(account);
    add.Bounds=new Rectangle(20,235,160,33);
    cancelRenewal.Bounds=new Rectangle(190,235,165,33);
    refresh.Bounds=new Rectangle(365,235,170,33);
    ContentPanel.Controls.Add(add); ContentPanel.Controls.Add(cancelRenewal); ContentPanel.Controls.Add(refresh);
    status.Bounds=new Rectangle(20,276,515,68); ContentPanel.Controls.Add(status);
    // Every action stays disabled until the first RefreshStatus, which runs on Shown.
    add.Enabled=refresh.Enabled=cancelRenewal.Enabled=false; status.Text="Loading subscription...";
    Shown+=async delegate { await RefreshStatus(); };
    refresh.Click+=async delegate { await RefreshStatus(); };
    add.Click+=async delegate {
      // The purchase dialog is modal, and status is refreshed afterwards whatever its result.
      using(var dialog=new SubscriptionDialog(options,login)) dialog.ShowDialog(this);
      await RefreshStatus();
    };
    cancelRenewal.Click+=async delegate { await CancelRenewal(); };
    account.Click+=async delegate {
      DialogResult accountResult;
      using(var dialog=new AccountSettingsDialog(options,login)) accountResult=dialog.ShowDialog(this);
      // An OK result from account settings wipes the token and expiry and closes without a
      // refresh.
      if(accountResult==DialogResult.OK) {login.Token="";login.Expires=0;Close();return;}
      await RefreshStatus();
    };
  }

  /// <summary>
  /// Reloads billing and account state. Its finally block enables Subscribe when renewal cannot be
  /// managed and Cancel when it can, so after a failed request Cancel stays disabled.
  /// </summary>
  private async Task RefreshStatus() {
    refresh.Enabled=false;
    add.Enabled=false;
    cancelRenewal.Enabled=false;
    var canManage=false;
    try { using(var api=new RemoteApi(options.Server)) {
      var billing=await api.Request("billing/status",null,login.Token);
      if(IsDisposed)return;
      canManage=RemoteJson.Flag(billing,"canManage");
      var account=await api.Request("account",null,login.Token);
      if(IsDisposed)return;
      login.PaidUntil=RemoteJson.Number(account,"paidUntil");
      // A PaidUntil 36 hours ahead gives 1.5 days, shown as "2 days"; a past date clamps to 0.
      var days=Math.Max(0,(login.PaidUntil-DateTimeOffset.UtcNow.ToUnixTimeMilliseconds())/86400000d);
      var paid=login.PaidUntil<=0?"--":DateTimeOffset.FromUnixTimeMilliseconds(login.PaidUntil).ToLocalTime().ToString("yyyy-MM-dd HH:mm");
      var accountText="Account: " + RemoteJson.Text(account,"username") + "\nRemaining: " + Math.Ceiling(days).ToString() + (Math.Ceiling(days)==1?" day":" days") + "\nAccess until: " + paid;
      var renewal=RemoteJson.Text(billing,"renewal");
      var nextBilling=RemoteJson.Text(billing,"nextBilling");
      // A nextBilling value that parses is shown in local time, and otherwise the raw text is
      // shown.
      var formattedNextBilling=!DateTimeOffset.TryParse(nextBilling,out var nextBillingDate)
        ?nextBilling
        :nextBillingDate.ToLocalTime().ToString("yyyy-MM-dd HH:mm");
      summary.Text=accountText+"\nAutomatic renewal: "+renewal+(string.IsNullOrEmpty(nextBilling)?"":"\nNext payment: "+formattedNextBilling);
      // The status line displays the server's billing message.
      status.Text=RemoteJson.Text(billing,"message");
    } } catch(Exception ex) { if(!IsDisposed)status.Text=ex.Message; }
    finally { if(!IsDisposed) { refresh.Enabled=true; add.Enabled=!canManage; cancelRenewal.Enabled=canManage; } }
  }

  /// <summary>
  /// Asks for confirmation and then asks the server to stop renewal. Its finally block re-enables
  /// Subscribe and Refresh but leaves Cancel to RefreshStatus.
  /// </summary>
  private async Task CancelRenewal() {
    if(MessageBox.Show(this,"Stop future automatic monthly charges? Your paid access will remain until the date shown above.","Cancel automatic renewal",MessageBoxButtons.YesNo,MessageBoxIcon.Question)!=DialogResult.Yes)return;
    add.Enabled=cancelRenewal.Enabled=refresh.Enabled=false;
    status.Text="Cancelling automatic renewal...";
    try {
      using(var api=new RemoteApi(options.Server)) {
        var result=await api.Request("billing/cancel-renewal",new{},login.Token);
        if(IsDisposed)return;
        // A missing "ok" flag is treated as failure and shown in status.
        if(!RemoteJson.Flag(result,"ok")) throw new InvalidOperationException("PayPal did not confirm the cancellation. Refresh the subscription status and try again.");
      }
      // Reloads the summary first, then replaces the server message with the cancellation notice.
      await RefreshStatus();
      if(!IsDisposed)status.Text="Automatic renewal cancelled. Paid access remains until the date shown above.";
    } catch(Exception ex) { if(!IsDisposed)status.Text=ex.Message; }
    finally { if(!IsDisposed) { add.Enabled=true; refresh.Enabled=true; } }
  }
}
}
