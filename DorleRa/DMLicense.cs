/*
 * Decides whether an AutoCAD add-in may run by combining two license stores: a LogicNP
 * CryptoLicense (cl) kept in isolated storage, and a ProtectionPLUSLicense (pp) that is refreshed
 * from a web service and may hold a floating seat through a NetworkSession. Check is the entry
 * point. It tries cached state first, then a permanent CryptoLicense, then the pp file with its
 * refresh, validation and floating-session handling, and finally falls back to a CryptoLicense
 * safety code written by SetFallbackLicense and judged by UseFallbackLicense. Every method shares
 * the static fields, and CreateLicense or Load must run before cl or pp is used. btnActivate_Click
 * installs new codes and clears bLicensed so the next Check runs the full path again; the
 * remaining methods build dialog and About text from the same two objects.
 */
using System;
using System.IO;
using System.Windows.Forms;

using System.Threading; 
using System.Configuration;
using System.Collections.Generic; 
using System.Net.Sockets; 
using System.Security.Cryptography.X509Certificates;

using com.softwarekey.Client;
using com.softwarekey.Client.Licensing;
using com.softwarekey.Client.Licensing.Network;
using com.softwarekey.Client.WebService;
using com.softwarekey.Client.WebService.XmlLicenseFileService;
using com.softwarekey.Client.WebService.XmlNetworkFloatingService;

using LogicNP;
using LogicNP.CryptoLicensing;

namespace DorleRa
{
	[System.Reflection.Obfuscation(Exclude = false, Feature = "all", ApplyToMembers = true)]
	class DMLicense
	{
		#region Variable Declarations

		/// <summary>
		/// CryptoLicense object, built once by CreateLicense with the validation key for the first
		/// program name it receives. Throughout the file, a FeatureNotPresent status together with
		/// feature 1 being present is handled as a permanent license.
		/// </summary>
		internal static CryptoLicense cl;
		/// <summary>
		/// ProtectionPLUSLicense object, built lazily by CreateLicense and replaced with a fresh
		/// instance after activation and in CreateExpiredLicense. Remove sets it to null, so code
		/// must go through CreateLicense or Load before reading it again.
		/// </summary>
		internal static ProtectionPLUSLicense pp;
		/// <summary>
		/// Floating seat currently held. It stays null when the pp license is not floating or when
		/// no session could be opened. Check, CloseNetworkSession and ValidateNetworkSession all
		/// read this field and replace it.
		/// </summary>
		internal static NetworkSession session = null;
        /// <summary>
        /// Set when a floating session validates. While it is true, ValidateNetworkSession treats
        /// up to four later validation failures, counted in NetworkSessionFails, as success before
        /// it reports a failure.
        /// </summary>
        internal static bool NetworkSessionValidated = false;
        internal static int NetworkSessionFails = 0;

        /// <summary>
        /// Set by UseFallbackLicense when a valid CryptoLicense stands in for a pp license that
        /// failed. AboutString then appends sSafetyLicenseReason and the safety expiry. Nothing in
        /// this class sets it back to false.
        /// </summary>
        internal static bool bUsingSafety = false;
        internal static string sSafetyLicenseReason = "";

        /// <summary>
        /// Cache used by Check. Once it is true, calls that don't ask for the dialog return at once
        /// for non-floating licenses or only re-poll a floating session. Grace-period paths beyond
        /// the short grace period return true without setting it, so those cases are checked again
        /// on the next call.
        /// </summary>
        static bool bLicensed = false;
        /// <summary>
        /// True while the license in use is a floating seat. It sends Check's cached path into
        /// polling and lets CloseNetworkSession show errors from closing the session.
        /// </summary>
        static bool bFloating = false;
        static bool bCheckReturnFalse = false;
        /// <summary>
        /// Start of a five-minute window in which Check's cached floating path returns true without
        /// polling. The window starts when the type is initialized and starts again whenever the
        /// code accepts a floating license without a confirmed seat.
        /// </summary>
        static DateTime dtRecheckFloating = DateTime.UtcNow;

        /// <summary>
        /// Public flag for callers. Check sets it when it reports demo mode with sError "DEMO" and
        /// clears it at the start of every full check.
        /// </summary>
        public static bool IsDemo = false;

        /// <summary>
        /// Days after the pp signature date before Check tries a refresh. For example, a signature
        /// 8.2 days old triggers a refresh, while one 6 days old does not unless the end date has
        /// also passed.
        /// </summary>
        static int iRefreshFrequency = 7;
        /// <summary>
        /// Days the pp file may go without a refresh when no web service object can be created.
        /// Before this limit the user is warned with the days left; after it the safety license
        /// decides.
        /// </summary>
        static int iRefreshRequired = 14;

        /// <summary>
        /// Within this many days after expiry, Check caches success in bLicensed after showing the
        /// expiry dialog. Between this limit and iExpirationLongGracePeriod it returns true without
        /// caching. From the long limit on, it switches to demo mode.
        /// </summary>
        static int iExpirationShortGracePeriod = 5;
        static int iExpirationLongGracePeriod = 15;

		#endregion //<- End "Variable Declarations"

		#region Main Functions

		public static bool Check(bool bDoDialog, string sProgramName, DateTime dtReleaseDate)
		{
            // Overload for callers that don't need the outcome code; the error text is discarded.
            String sError;
            return Check(bDoDialog, sProgramName, dtReleaseDate, out sError);
		}

		//<- Return value is whether or not to proceed with operation
        //<- ProtectionPLUS only supported for AutoCAD versions 
		public static bool Check(bool bDoDialog, string sProgramName, DateTime dtReleaseDate, out string sError)
		{
            // Besides the return value, callers can test sError for three specific outcomes:
            // "DEMO", "QUIT" when the user cancels, and "30DAYEXPIRED". Other paths leave an empty
            // string or diagnostic text, and some of them still return true. Passing bDoDialog as
            // true skips the cached path and may show the license form.
            sError = "";

            if (bCheckReturnFalse)
            {
                return false;
            }

            //<- Skip if already bLicensed and not calling from menu and floating but not time to check again
            if (bLicensed && bDoDialog == false)
            {
                // Fast path for a cached success: bLicensed must be true and the caller must not
                // ask for the dialog. Non-floating licenses return here at once; floating ones
                // re-poll the server at most once every five minutes.
                if (bFloating == false)
                {
                    return true;
                }
                else if (session != null)
                {
                    //<- Avoid wasting time with frequent polls
                    if (session.Certificate != null)
                    {
                        // 300 seconds. If the certificate was polled less than five minutes ago,
                        // no new poll is made. For example, a last poll 120 s ago returns true,
                        // and one 400 s ago moves on to the recheck window test.
                        if (DateTime.UtcNow.Subtract(session.Certificate.LastPollDate).TotalSeconds < 300)
                        {
                            return true;
                        }
                    }
                    // Second throttle, based on dtRecheckFloating instead of the certificate. It
                    // covers the first five minutes after type initialization and the five minutes
                    // after a seat was accepted without validation.
                    if (dtRecheckFloating.AddSeconds(300) > System.DateTime.UtcNow)
                    {
                        return true;
                    }

                        // Polls through a local copy of the reference. ValidateNetworkSession
                        // still reads the static field, which holds the same object here.
                        NetworkSession session2 = session;

                        //<- Get xml service 
                        WebServiceHelper wsh = new WebServiceHelper();
	                    XmlNetworkFloatingService xml = wsh.CreateXmlNetworkFloatingServiceObject();

                        //<- Poll the session to the server, this will increment the license count in use.
                        if (session2.PollSession(xml))
                        {
                            //<- Validate the session
                            if (ValidateNetworkSession(sProgramName))
                            {
                                return true;
                            }
                        }
                    // Polling or validation failed, so the seat is released on the server and the
                    // session is nulled. Execution then falls through to the full check below
                    // instead of returning false, so a pp or safety license can still grant
                    // access.
                    CloseNetworkSession(sProgramName, false);
                }
            }
            
            // The full check starts here. CreateLicense does nothing after its first call, so cl
            // and pp keep the keys they were created with.
            CreateLicense(sProgramName);

            bool bResult = false;
            bool bPPFound = false;
            bool bCLExpired = false;

            IsDemo = false;
            // Demo state is cleared first; only the demo branches below set it again.
            DMAnalytics.SetDemoProperty(false);

            //<- First check for expired permanent license
            if (cl.Load())
            {
                // A permanent license loads with status FeatureNotPresent and feature 1 present.
                // It is accepted only if DateExpires falls after this build's release date. For
                // example, an expiry one year after the release date returns true here; an expiry
                // before the release date sets bCLExpired and moves on to pp, which may still
                // grant access.
                if (cl.Status == LogicNP.CryptoLicensing.LicenseStatus.FeatureNotPresent)
                {
                    if (cl.IsFeaturePresentEx(1) == true)
                    {
                        // The code is written to the registry before the date test, so it is
                        // recorded even for an expired permanent license.
                        DMUtil.RegPut("LicenseIdCrypto", cl.LicenseCode);

                        if (cl.DateExpires > dtReleaseDate)
                        {
                            bLicensed = true;
                            return true;
                        }

                        // Remembered so that later pp failures show the expired-permanent dialog
                        // instead of the usual grace handling.
                        bCLExpired = true;
                    }
                }
            }
				
			//<- Now check PP
			if (pp.Load() == true)
			{
                // The pp license ID goes to the registry as soon as the file loads, before any
                // refresh or validation.
                DMUtil.RegPut("LicenseIdPP", pp.LicenseID.ToString());
                
                // Once pp loads, the final result comes from bResult instead of the CryptoLicense
                // status checks at the end of Check.
                bPPFound = true;

				//<- Check to see if it's been a while since the last refresh
                double dRefreshDays = DateTime.UtcNow.Subtract(pp.SignatureDate).TotalDays;

				//<- While we can, we check periodically to see if we can refresh license.
				//<- This way we know if someone changes the PP license expiration date forward.
                bool bRefresh = true;
                // A refresh is tried when the signature is older than iRefreshFrequency days or
                // the end date has passed. bRefresh then records whether pp should be validated
                // below: it is false inside this block and becomes true after a successful refresh
                // or during the connection grace period.
                if (dRefreshDays > iRefreshFrequency || DateTime.Today > pp.EffectiveEndDate)
                {
                    WebServiceHelper wsh = new WebServiceHelper();
                    XmlLicenseFileService oService = wsh.CreateXmlLicenseFileServiceObject();

                    bRefresh = false;
                    // A null service object counts as a connection failure and goes to the else
                    // branch. A service that exists but fails RefreshLicense goes straight to the
                    // safety license.
                    if (oService != null)
                    {
                        string sLicense = "";
                        if (pp.RefreshLicense(oService, ref sLicense) == true)
                        {
                            bRefresh = true;
                            // A failed save is reported through a diagnostic dialog but does not
                            // stop the validation that follows.
                            if (pp.Save(sLicense) == false)
                            {
                                DMUtil.EmailDiagnosticTaskDialog(sProgramName, "Error Saving License File",
                                        "Error saving license file.\n\nThe software will continue to work, but this error could cause problems in the future." + pp.GetError(),
                                        "Error Saving PP License File",
                                        "There was an error saving my PP license file." + pp.GetError());
                            }
                            // Still past the end date after the refresh. pp is reloaded, and if it
                            // no longer loads, the same handling as the outer load-failure branch
                            // runs. bRefresh stays false so pp is not validated.
                            if (DateTime.Today > pp.EffectiveEndDate)
                            {
                                //<- Try loading again
                                if (pp.Load() == false)
                                {
                                    // bRefresh is cleared here so the validation block below is
                                    // skipped; bResult or the dialog decides instead.
                                    bRefresh = false;
                                    if (pp.LastError != null)
                                    {
                                        bPPFound = true;
                                        bResult = UseFallbackLicense(sProgramName, dtReleaseDate, "Error loading license." + pp.GetError(), "Loading Error" + pp.GetError());
                                    }
                                    else
                                    {
                                        //<- Now check for permanent license
                                        bPPFound = false;
                                        // No pp error text: the CryptoLicense alone decides from
                                        // here, and bPPFound is false so the status checks at the
                                        // end of Check run.
                                        if (cl.Load() == false)
                                        {
                                            if (cl.LicenseCode == null)
                                            {
                                                // No CryptoLicense code at all means demo mode,
                                                // which returns immediately.
                                                sError = "DEMO";
                                                IsDemo = true;
                                                LogDemo();

                                                return false;
                                            }
                                            else
                                            {
                                                // A code exists but won't load, so the license form
                                                // is forced at the end of Check.
                                                bDoDialog = true;
                                            }
                                        }
                                    }
                                }
                            }
                        }
                        else
                        {
                            // RefreshLicense failed against a reachable service. The safety
                            // license decides, and bDoDialog is cleared so the license form stays
                            // closed.
                            bResult = UseFallbackLicense(sProgramName, dtReleaseDate, "Error refreshing your license." + pp.GetError(), "Refresh Error" + pp.GetError());
                            bDoDialog = false;
                        }
                    }
                    else
                    {
                        // No service object: after iRefreshRequired days without a refresh, the
                        // safety license decides. Before that, the user is warned and validation
                        // continues with the stale file.
                        if (dRefreshDays > iRefreshRequired)
                        {
                            bResult = UseFallbackLicense(sProgramName, dtReleaseDate, "Error connecting to license server." + pp.GetError(), "Connection Error" + pp.GetError());
                            bDoDialog = false;
                        }
                        else
                        {
                            // Truncates the days left. For example, a signature 10.4 days old
                            // gives (int)(14 - 10.4) = 3 days in the warning.
                            int nDaysRemaining = (int)(iRefreshRequired - dRefreshDays);
                            DMUtil.EmailDiagnosticTaskDialog(sProgramName, "Error Connecting to License Server",
                                "If this error is not resolved in the next " + nDaysRemaining + " days, the software will stop working." + pp.GetError(),
                                "Error Connecting to License Server",
                                "There was an error connecting to the license server." + pp.GetError());

                            //<- Bypass for now.  We'll get it later
                            bRefresh = true;
                            // Clearing bDoDialog keeps a menu-driven call from opening the license
                            // form just because the server was unreachable.
                            bDoDialog = false;
                        }
                    }
                }
                // bRefresh is false only where a branch above already chose bResult, demo or the
                // dialog, so validation is skipped in those cases.
                if (bRefresh == true)
                {
                    //<- Valicate and check for errors
                    if (pp.Validate(false))
                    {
                        // A floating license must also hold a server seat. A non-floating license
                        // succeeds in the else branch after SetFallbackLicense.
                        if (pp.IsFloating())
                        {
                            //<- Get xml service 
                            WebServiceHelper wsh = new WebServiceHelper();
                            // One service object serves every open, poll and close call in this
                            // block.
                            XmlNetworkFloatingService xml = wsh.CreateXmlNetworkFloatingServiceObject();

                            //<- This is to work around an error that we do know how to handle
                            string sCertificateError = "";

                            //<- Load session from existing cert if found
                            if (File.Exists(pp.sAppDataFloatingLicense))
                            {
                                NetworkSessionCertificate oNetworkSessionCertificate = new NetworkSessionCertificate(ProtectionPLUSLicense.key,
	                                    pp.sAppDataFloatingLicense,
	                                    true,
	                                    true);
                                                               
                                // A certificate file on disk means a seat may still be held from
                                // an earlier run, so the session is rebuilt from that file and
                                // polled instead of opening a new one. It uses the same three
                                // machine identifiers as a new session, but the last argument is
                                // true here and false in the new-session call below.
                                session = new NetworkSession(ProtectionPLUSLicense.key,
	                                    true,
	                                    true,
	                                    new List<SystemIdentifierAlgorithm>(new SystemIdentifierAlgorithm[] {
	                                                new NicIdentifierAlgorithm(),
	                                                new ComputerNameIdentifierAlgorithm(),
	                                                new HardDiskVolumeSerialIdentifierAlgorithm(),
	                                                }),
	                                    pp.sAppDataFloatingLicense,
	                                    true);

                                // A failed poll with the 9102/5000 error pair is retried once
                                // after five seconds. Any other failure, or a second failure,
                                // keeps the error text in sCertificateError and nulls the session
                                // so a new one is opened below.
                                if (session.PollSession(xml) == false)
                                {
                                    if (session.LastError.ErrorNumber == 9102 && session.LastError.ExtendedErrorNumber == 5000)
                                    {
                                        //<- Try again in a few seconds
                                        Thread.Sleep(5000);
                                        if (session.PollSession(xml) == false)
                                        {
                                            sCertificateError = pp.GetError(session.LastError);
                                            session = null;
                                        }
                                    }
                                    else
                                    {
                                        sCertificateError = pp.GetError(session.LastError);
                                        session = null;
                                    }
                                }
                            }
                            else
                            {
                                // No certificate file: any session still in memory is closed
                                // first, which leaves session null so a new one is opened.
                                CloseNetworkSession(sProgramName, false);
                            }

                            // bSessionOpen stays true when the session came from a certificate
                            // that polled successfully. It is only recomputed when a new session
                            // is opened.
                            bool bSessionOpen = true;
                            //<- Otherwise create new session and cert
                            if (session == null)
                            {
                                session = new NetworkSession(ProtectionPLUSLicense.key,
	                                    true,
	                                    true,
	                                    new List<SystemIdentifierAlgorithm>(new SystemIdentifierAlgorithm[] {
	                                                new NicIdentifierAlgorithm(),
	                                                new ComputerNameIdentifierAlgorithm(),
	                                                new HardDiskVolumeSerialIdentifierAlgorithm(),
	                                                }),
	                                    pp.sAppDataFloatingLicense,
	                                    false);
                                // Opens a new seat with the pp license ID and activation password.
                                // The installation is named by user name and machine name, for
                                // example "user, PC1". A failure with the 9102/5000 pair is
                                // retried once after five seconds.
                                if (session.OpenSession(pp.LicenseID, pp.ActivationPassword,
                                            System.Environment.UserName + ", " + System.Environment.MachineName,
                                            xml) == false)
                                {
                                    //<- Try again in a few seconds
                                    bSessionOpen = false;
                                    if (session.LastError.ErrorNumber == 9102 && session.LastError.ExtendedErrorNumber == 5000)
                                    {
                                        Thread.Sleep(5000);
                                        bSessionOpen = session.OpenSession(pp.LicenseID, pp.ActivationPassword,
                                            System.Environment.UserName + ", " + System.Environment.MachineName,
                                            xml);
                                    }
                                }
                            }

                            // The floating license is accepted only if both of these flags end up
                            // true, bSessionOpen is true and session is not null.
                            bool bSessionPolled = false;
                            bool bSessionValidated = false;
                            string sValidateError = "";
                            if (session != null)
                            {
                                if (bSessionOpen != false)
                                {
                                    // Polls again even when the certificate poll above already
                                    // succeeded, then validates. The same five-second retry
                                    // applies to the 9102/5000 pair.
                                    bSessionPolled = session.PollSession(xml);
                                    if (bSessionPolled)
                                    {
                                        bSessionValidated = ValidateNetworkSession(sProgramName, out sValidateError);
                                    }
                                    else if (session.LastError.ErrorNumber == 9102 && session.LastError.ExtendedErrorNumber == 5000)
                                    {
                                        //<- Try again in a few seconds
                                        Thread.Sleep(5000);
                                        bSessionPolled = session.PollSession(xml);
                                        if (bSessionPolled)
                                        {
                                            bSessionValidated = ValidateNetworkSession(sProgramName, out sValidateError);
                                        }
                                    }
                                }
                            }

                            // All four conditions are tested together; any single failure sends
                            // control to the error branches below.
                            if (session != null && bSessionOpen != false && bSessionPolled != false && bSessionValidated != false)
                            {
                                // The certificate is saved so the next run can rebuild the session
                                // from it instead of opening a second seat.
                                pp.SaveCertificate(session);

                                //<- Always save floating license files so that if it turns into a concurrent user license, it doesn't go back
                                //<- This makes it so that the PP file could be saved with no dates and if floating is no longer available,
                                //<- we default to using that.
                                SetFallbackLicense(sProgramName);

                                // Makes the cached path at the top of Check poll this session on
                                // later calls.
                                bFloating = true;
                                bResult = true;
                                bPPFound = true;
                            }
                            else
                            {
                                // The failure branch is chosen from the session's last error, with
                                // a missing session tested first.
                                if (session == null)
                                {
                                    bFloating = false;
                                    bResult = UseFallbackLicense(sProgramName, dtReleaseDate,
                                        "Error getting floating license session.", "Floating License Session Error");

                                    // The safety license has already decided, so the license form
                                    // is not shown as well.
                                    bDoDialog = false;
                                }
                                else if (session.LastError.ErrorNumber == 9102 && session.LastError.ExtendedErrorNumber == 5019)
                                {
                                    //<- Expired license

                                    if (bCLExpired == false)
                                    {
                                        //<- Used licens't expiration date
                                        TimeSpan tsDiff = DateTime.Today - pp.EffectiveEndDate;

                                        // Grace handling on the pp end date. Under
                                        // iExpirationLongGracePeriod days past it, the dialog gets
                                        // a fourth choice, "Ignore" (nArg4 = 4). Otherwise demo
                                        // mode starts at once; for example, 20 days past returns
                                        // false with "DEMO".
                                        String sExpireExtraLine = "";
                                        int nArg4 = 3;
                                        if (tsDiff.Days < iExpirationLongGracePeriod)
                                        {
                                            sExpireExtraLine = "Ignore and continue working";
                                            nArg4 = 4;
                                        }
                                        else
                                        {
                                            sError = "DEMO";
                                            IsDemo = true;
                                            LogDemo();

                                            return false;
                                        }

                                        // Choice 1 runs activation and then re-enters Check with
                                        // the same arguments, so a newly entered license is
                                        // evaluated.
                                        int nTD = DMUtil.DoTaskDialog(sProgramName, "Your license expired on " + pp.EffectiveEndDate.ToShortDateString(),
                                            "You can renew your license on our website or by calling us.\n\n" +
                                            "If you are seeing this message in error, use the \"Enter license ID\" button and enter your license information again. This solution will often fix the problem.\n\n" +
                                            "If that does not work, press the \"Ask for help\" button for assistance with this error.\n\n" +
                                            "License ID: " + pp.LicenseID + " (Error 1)\n\nPhone number: 800-555-0100 x1",
                                            "Enter new license ID",
                                            "Visit the purchasing page on our website",
                                            "Ask for help",
                                            sExpireExtraLine,
                                            nArg4);
                                        if (nTD == DMUtil.TASKDIALOG_OPTION_1)
                                        {
                                            Activate(sProgramName);
                                            return Check(bDoDialog, sProgramName, dtReleaseDate, out sError);
                                        }
                                        else if (nTD == DMUtil.TASKDIALOG_OPTION_2)
                                        {
                                            // Choices 2 and 3 only open a page or an email;
                                            // afterwards the grace rules below still decide the
                                            // result.
                                            DMLicense.BrowseToBuyNowPage(sProgramName);
                                        }
                                        else if (nTD == DMUtil.TASKDIALOG_OPTION_3)
                                        {
                                            DMUtil.EmailTaskDialog("License has expired.", "",
                                                "Expired " + sProgramName + " License",
                                                "My " + sProgramName + " license has expired. Can you please help me renew it?\n\nLicense ID: " + pp.LicenseID +
                                                "\n\nExpiration Error Code 1\nExpiration Date: " + pp.EffectiveEndDate.ToString("d") + pp.GetError());
                                        }

                                        // Within iExpirationShortGracePeriod days, success is
                                        // cached in bLicensed. From there up to the long grace
                                        // period, Check still returns true but shows this dialog
                                        // again on every call. For example, 3 days past is cached
                                        // and 10 days past is not.
                                        if (tsDiff.Days < iExpirationShortGracePeriod)
                                        {
                                            bLicensed = true;
                                            return true;
                                        }

                                        //<- Let them continue
                                        return true;
                                    }

                                    //<- If we reached this point
                                    //<- Valid PP license but the CL is expired
                                    return ExpiredPermanentLicenseMessage(bDoDialog, sProgramName, dtReleaseDate, "Check 1", out sError);

                                }
                                else if (session.LastError.ErrorNumber == 9102 && session.LastError.ExtendedErrorNumber == 5028)
                                {
                                    //<- No more floating licenses available
                                    //<- This error is common when there's an error polling the session

                                    if (sCertificateError != "")
                                    {
                                        //<- If they are using it often enough, just let them continue from the cert without trying to poll

                                        int nTD = DMUtil.DoTaskDialog(sProgramName, "No Floating Licenses Remaining", "All your floating licenses are in use.",
                                                                            "Use the software anyway. A note will be made that you need more licenses.", "Do not use the software.", 2);

                                        // "Use anyway" tries OpenSession again and validates if
                                        // that works. It accepts the floating license whatever the
                                        // outcome and restarts dtRecheckFloating, so cached calls
                                        // skip polling for the next five minutes.
                                        if (nTD == DMUtil.TASKDIALOG_OPTION_1)
                                        {
                                            //<- Attempt to open session
                                            if (session.OpenSession(pp.LicenseID, pp.ActivationPassword,
                                                   System.Environment.UserName + ", " + System.Environment.MachineName, xml))
                                            {
                                                ValidateNetworkSession(sProgramName);
                                            }
                                            bFloating = true;
                                            bResult = true;
                                            bDoDialog = false;
                                            dtRecheckFloating = System.DateTime.UtcNow;
                                        }

                                        // Choice 2 refuses with "QUIT". Any other result leaves
                                        // bResult false and bDoDialog unchanged, so the license
                                        // form may still appear.
                                        if (nTD == DMUtil.TASKDIALOG_OPTION_2)
                                        {
                                            bResult = false;
                                            bDoDialog = false;
                                            sError = "QUIT";
                                            return false;
                                        }
                                    }
                                    else
                                    {
                                        //<- If the floating license data really didn't exist in the PP file 
                                        //<- (and the cert apparently does) and this error happens
                                        //<- Send me an email.

                                        DMUtil.EmailDiagnosticTaskDialog(sProgramName, "No Floating Licenses Remaining",
                                                "The server is reporting that all your floating licenses are in use, though it appears it might be confused about that.",
                                                "No Floating Licenses Remaining",
                                                "The server reported that all floating licenses are in use.\n\n" +
                                                "PollSession failed when reading in existing certificate file.\n\n" +
                                                "It is possible the PollSession error is causing the license count to be reported incorrectly.\n\nLoad certificate error:" + sCertificateError);
                                                                               
                                        //<- Attempt to open session
                                        if (session.OpenSession(pp.LicenseID, pp.ActivationPassword,
                                               System.Environment.UserName + ", " + System.Environment.MachineName, xml))
                                        {
                                            ValidateNetworkSession(sProgramName);
                                        }
                                        // Without a certificate error, the seat shortage is
                                        // reported as doubtful. After an attempt to open a seat,
                                        // the floating license is accepted just as with the "use
                                        // anyway" choice.
                                        bFloating = true;
                                        bResult = true;
                                        bDoDialog = false;
                                        dtRecheckFloating = System.DateTime.UtcNow;

                                    }
                                }
                                else if (session.LastError.ErrorNumber == 9101 &&
                                         session.LastError.ToString().Contains("dorlera.softwarekey.com") == true)
                                {
                                    // Error 9101 whose text names the licensing server host. The
                                    // text is saved first because CloseNetworkSession nulls the
                                    // session, and LastError goes with it.
                                    string sTempError = pp.GetError(session.LastError);
                                    CloseNetworkSession(sProgramName, false);
                                    bFloating = false;

                                    bResult = UseFallbackLicense(sProgramName, dtReleaseDate,
                                        "Error connecting to floating license server.", "Remote Connection Error" + sTempError);

                                    session = null;
                                    bDoDialog = false;
                                }
                                else
                                {
                                    // Any other failure. An Opened/Polled/Validated summary is
                                    // built for the support email, for example "Opened: Success",
                                    // "Polled: Failed", "Validated: Failed".
                                    string sOpenSession = "\n\nOpened: ";
                                    string sPoll = "\nPolled: ";
                                    string sValidate = "\nValidated: ";
                                    if (bSessionOpen == true)
                                    {
                                        sOpenSession += "Success";
                                    }
                                    else
                                    {
                                        sOpenSession += "Failed";
                                    }
                                    if (bSessionPolled == true)
                                    {
                                        sPoll += "Success";
                                    }
                                    else
                                    {
                                        sPoll += "Failed";
                                    }
                                    if (bSessionValidated == true)
                                    {
                                        sValidate += "Success";
                                    }
                                    else
                                    {
                                        sValidate += "Failed";
                                    }
                                    //<- An error occurred loading the network session
                                    sError = "";
                                    string sCustomerInfo = "";
                                    if (session != null)
                                    {
                                        if (session.LastError != null)
                                        {
                                            sError = pp.GetError(session.LastError);
                                            // The encryption key ID is added only for extended
                                            // error 5000.
                                            if (session.LastError.ExtendedErrorNumber == 5000 && pp != null)
                                            {
                                                sCustomerInfo += "\n\nEncryption Key ID: " + pp.EncryptionKeyID;
                                            }
                                        }
                                    }

                                    // The seat is released before the safety license is tried, so
                                    // no seat stays held after a failed validation.
                                    CloseNetworkSession(sProgramName, false);

                                    bFloating = false;
                                    if (bSessionValidated == false)
                                    {
                                        if (sError != "")
                                        {
                                            // Validation text comes before the session error. Both
                                            // go only into the email text; the user sees the short
                                            // display message.
                                            sError = "\n\nValidation Error:\n" + sValidateError + sError;    
                                        }
                                        else
                                        {
                                            sError = "\n\nValidation Error:\n" + sValidateError;    
                                        }
                                    }

                                    bResult = UseFallbackLicense(sProgramName, dtReleaseDate,
                                        "Error opening floating license session.", "Opening Floating License Session Error" + sError + sCustomerInfo + sOpenSession + sPoll + sValidate);

                                    bDoDialog = false;

                                }
                            }
                        }
						else
						{
                            // Valid non-floating pp license. The program's fallback CryptoLicense
                            // code is written so that a safety license is ready if pp fails later.
                            SetFallbackLicense(sProgramName);
                            bFloating = false;
                            bResult = true;
                            bPPFound = true;
						}
					}
                    else
                    {
                        // pp failed validation. An expired permanent CryptoLicense takes priority
                        // over whatever error pp reports.
                        if (bCLExpired == true)
                        {
                            return ExpiredPermanentLicenseMessage(bDoDialog, sProgramName, dtReleaseDate, "Check 2", out sError);
                        }
                        
                        // Uses the same grace rules as the floating 5019 branch, measured from
                        // pp.EffectiveEndDate, with "Error 2" in the texts.
                        if (pp.LastError.ErrorNumber == 9203) // Expired license
                        {
                            //<- Used licens't expiration date
                            TimeSpan tsDiff = DateTime.Today - pp.EffectiveEndDate;

                            String sExpireExtraLine = "";
                            int nArg4 = 3;
                            if (tsDiff.Days < iExpirationLongGracePeriod)
                            {
                                sExpireExtraLine = "Ignore and continue working";
                                nArg4 = 4;
                            }
                            else
                            {
                                sError = "DEMO";
                                IsDemo = true;
                                LogDemo();

                                return false;
                            }

                            int nTD = DMUtil.DoTaskDialog(sProgramName, "Your license expired on " + pp.EffectiveEndDate.ToShortDateString(),
                                "You can renew your license on our website or by calling us.\n\n" +
                                "If you are seeing this message in error, use the \"Enter license ID\" button and enter your license information again. This solution will often fix the problem.\n\n" +
                                "If that does not work, press the \"Ask for help\" button for assistance with this error.\n\n" +
                                "License ID: " + pp.LicenseID + " (Error 2)\n\nPhone number: 800-555-0100 x1",
                                "Enter new license ID",
                                "Visit the purchasing page on our website",
                                "Ask for help",
                                sExpireExtraLine,
                                nArg4);
                            // Choice 1 re-enters Check after activation; the other choices fall
                            // through to the grace test below.
                            if (nTD == DMUtil.TASKDIALOG_OPTION_1)
                            {
                                Activate(sProgramName);
                                return Check(bDoDialog, sProgramName, dtReleaseDate, out sError);
                            }
                            else if (nTD == DMUtil.TASKDIALOG_OPTION_2)
                            {
                                DMLicense.BrowseToBuyNowPage(sProgramName);
                            }
                            else if (nTD == DMUtil.TASKDIALOG_OPTION_3)
                            {
                                DMUtil.EmailTaskDialog("License has expired.", "",
                                    "Expired " + sProgramName + " License",
                                    "My " + sProgramName + " license has expired. Can you please help me renew it?\n\nLicense ID: " + pp.LicenseID +
                                    "\n\nExpiration Error Code 2\nExpiration Date: " + pp.EffectiveEndDate.ToString("d") + pp.GetError());
                            }

                            // Same short and long grace periods as above: caching within the short
                            // one, returning true uncached up to the long one.
                            if (tsDiff.Days < iExpirationShortGracePeriod)
                            {
                                bLicensed = true;
                                return true;
                            }

                            //<- Let them continue
                            return true;
                        }
                        else if (pp.LastError.ErrorNumber == 9400) //Computer Changed
                        {
                            // Error 9400: the system configuration changed. Choice 1 reactivates
                            // and rechecks. Choice 2 emails support and leaves bResult false, so
                            // Check refuses. Any other choice falls back to the safety license.
                            int nTD = DMUtil.DoTaskDialog(sProgramName, "License Error", "Your system configuration has changed. You need to license this computer again.\n\n" +
                                                    "Do you have your license ID and password handy?\n\n" +
                                                    "If yes, press the \"Enter license ID\" button to enter your license information.\n\n" +
                                                    "If no, press the \"Ask for help\" button to request that we send them to you.",
                                "Enter license ID",
                                "Ask for help",
                                "Ignore and continue working",
                                3);
                            if (nTD == DMUtil.TASKDIALOG_OPTION_1)
                            {
                                Activate(sProgramName);
                                return Check(bDoDialog, sProgramName, dtReleaseDate, out sError);
                            }
                            else if (nTD == DMUtil.TASKDIALOG_OPTION_2)
                            {
                                DMUtil.EmailTaskDialog(sProgramName, "System Configuration has Changed", "", "System Configuration has Changed", 
                                       "My system configuration has changed. I need my license ID and password sent to me.\n\nLicense ID: " + pp.LicenseID + 
                                       pp.GetError());
                                bDoDialog = false;
                            }
                            else
                            {
                                bResult = UseFallbackLicense(sProgramName, dtReleaseDate, "Error validating license." + pp.GetError(), "Validation Error" + pp.GetError());
                                bDoDialog = false;
                            }
                        }
						else
						{
                            //<- Here we check to see if CryptoLicense is valid.
                            //<- If the CryptoLicense file date has expired, the software
                            //<- will exit with a message to reinstall an older version
                            bResult = UseFallbackLicense(sProgramName, dtReleaseDate, "Error validating license." + pp.GetError(), "Validation Error" + pp.GetError());
                            // Every other validation error goes to the safety license without the
                            // form.
                            bDoDialog = false;
                        }
                    }
				}
			}
			else
			{
                // pp did not load. If it has a LastError, the safety license decides. If it has
                // none, bPPFound is false and only the CryptoLicense decides.
                if (pp.LastError != null)
                {
                    bPPFound = true;
                    bResult = UseFallbackLicense(sProgramName, dtReleaseDate, "Error loading license." + pp.GetError(), "Loading Error" + pp.GetError());
                }
                else
                {
                    //<- Now check for permanent license
                    bPPFound = false;
                    if (cl.Load() == false)
                    {
                        // A null LicenseCode after a failed load means there is no license at all,
                        // which is demo mode. A code that exists but won't load sends the user to
                        // the license form.
                        if (cl.LicenseCode == null)
                        {
                            sError = "DEMO";
                            IsDemo = true;
                            LogDemo();

                            return false;
                        }
                        else
                        {
                            bDoDialog = true;
                        }
                    }
                }
			}

			if (bDoDialog)
			{
				// License form shown modally through AutoCAD and disposed right after it closes.
				LicenseForm dialog = new LicenseForm(sProgramName, dtReleaseDate);

                DialogResult dr = Autodesk.AutoCAD.ApplicationServices.Application.ShowModalDialog(dialog);
                dialog.Dispose();
                // Cancel returns "QUIT". Any other result runs Check once more with bDoDialog
                // false, so the state the form left behind is read without asking again.
                if (dr == DialogResult.Cancel)
                {
                    sError = "QUIT";
                    return false;
                }
                else
                {
					//<- Try again after windows close
                    //<- Do not re-ask user
					return Check(false, sProgramName, dtReleaseDate, out sError);
				}
			}

            // Every pp path ends here. bResult is cached in bLicensed even when it is false.
            if (bPPFound)
            {
                bLicensed = bResult;
                return bResult;
            }
            else //<- Check CryptoLicense File
            {
                // No pp license, so the CryptoLicense status alone decides. Status comes from the
                // last cl.Load made during this call.
                if (cl.Status == LogicNP.CryptoLicensing.LicenseStatus.Valid)
                {
                    // The code is recorded in the registry the same way as for permanent licenses
                    // at the start.
                    DMUtil.RegPut("LicenseIdCrypto", cl.LicenseCode);

                    bLicensed = true;
                    return true;
                }
                else if (cl.Status == LogicNP.CryptoLicensing.LicenseStatus.Expired)
                {
                    // Expired CryptoLicense. Every program except the one named here gets the
                    // trial-expired dialog. That program gets a 30-day dialog that returns
                    // "30DAYEXPIRED" unless a new license is entered.
                    if (sProgramName != "Photometrics")
                    {
                        return TaskDialog_ExpiredDemo(sProgramName, dtReleaseDate);
                    }
                    else
                    {
                        int nTD = DMUtil.DoTaskDialog(sProgramName, "Your 30 day license has expired.",
                                "You can renew your license on our website or by calling us.\n\n" +
                                "If you are seeing this message in error, contact us and we will help you get the correct license installed.\n\n" +
                                "Phone number: 800-555-0100 x1",
                                "Enter new license ID",
                                "Visit the purchasing page on our website",
                                "Ask for help",
                                "Ignore and work in evaluation mode",
                                4);
                        if (nTD == DMUtil.TASKDIALOG_OPTION_1)
                        {
                            Activate(sProgramName);
                            return Check(bDoDialog, sProgramName, dtReleaseDate, out sError);
                        }
                        else if (nTD == DMUtil.TASKDIALOG_OPTION_2)
                        {
                            DMUtil.Browse("https://photometrics.vendor.example/buy-now/");
                        }
                        else if (nTD == DMUtil.TASKDIALOG_OPTION_3)
                        {
                            DMUtil.EmailTaskDialog(sProgramName, "License has expired.", "",
                                "Expired 30-day " + sProgramName + " License",
                                "My " + sProgramName + " license has expired. Can you please help me renew it?");
                        }
                        sError = "30DAYEXPIRED";
                        return false;
                    }
                }
                else if (cl.Status == LogicNP.CryptoLicensing.LicenseStatus.FeatureNotPresent)
                {
                    // FeatureNotPresent without the expired-permanent flag. Grace handling uses
                    // cl.DateExpires, and nArg4 is always 4 because the demo branch returns before
                    // the dialog.
                    if (bCLExpired == false)
                    {
                        TimeSpan tsDiff = DateTime.Today - cl.DateExpires;

                        String sExpireExtraLine = "";
                        int nArg4 = 4;
                        if (tsDiff.Days < iExpirationLongGracePeriod)
                        {
                            sExpireExtraLine = "Ignore and continue working";
                        }
                        else
                        {
                            sError = "DEMO";
                            IsDemo = true;
                            LogDemo();

                            return false;
                        }

                        String sPPAccount = "";
                        String sCLAccount = "";
                        // Account lines for the dialog. pp's ID appears only when it is nonzero,
                        // and a date appears only when its year is after 2000, which leaves out
                        // unset dates such as DateTime.MinValue.
                        if (pp.LicenseID != 0)
                        {
                            sPPAccount = "\n\nPP License ID: " + pp.LicenseID;
                        }

                        if (pp.EffectiveEndDate.Year > 2000)
                        {
                            sPPAccount = sPPAccount + " (" + pp.EffectiveEndDate.ToString("d") + ")";
                        }
                        
                        sCLAccount = "";
                        if (cl.DateExpires.Year > 2000)
                        {
                            sCLAccount = " (" + cl.DateExpires.ToString("d") + ")";
                        }

                        int nTD = DMUtil.DoTaskDialog(sProgramName, "Your license expired on " + cl.DateExpires.ToShortDateString(),
                            "You can renew your license on our website or by calling us.\n\n" +
                            "If you are seeing this message in error, contact us and we will help you get the correct license installed." +
                            sPPAccount +
                            "\n\nCL License ID: " + cl.LicenseCode + sCLAccount +
                            "\n\nPhone number: 800-555-0100 x1",
                            "Enter new license ID",
                            "Visit the purchasing page on our website",
                            "Ask for help",
                            sExpireExtraLine,
                            nArg4);
                        // Choice 1 activates and rechecks; the others fall through to the same
                        // short/long grace split as the pp branches.
                        if (nTD == DMUtil.TASKDIALOG_OPTION_1)
                        {
                            Activate(sProgramName);
                            return Check(bDoDialog, sProgramName, dtReleaseDate, out sError);
                        }
                        else if (nTD == DMUtil.TASKDIALOG_OPTION_2)
                        {
                            DMLicense.BrowseToBuyNowPage(sProgramName);
                        }
                        else if (nTD == DMUtil.TASKDIALOG_OPTION_3)
                        {
                            DMUtil.EmailTaskDialog("License has expired.", "",
                                "Expired " + sProgramName + " License",
                                "My " + sProgramName + " license has expired. Can you please help me renew it?" +
                                "\n\nPP License ID: " + pp.LicenseID + 
                                "\nPP Expiration Date: " + pp.EffectiveEndDate.ToString("d") +
                                "\n\nCL License ID: " + cl.LicenseCode +
                                "\nCL Expiration Date: " + cl.DateExpires.ToString("d"));
                        }

                        if (tsDiff.Days < iExpirationShortGracePeriod)
                        {
                            bLicensed = true;
                            return true;
                        }
                        
                        // Past the short grace period: returns true without setting bLicensed, so
                        // the dialog comes back on the next call.
                        return true;
                    }

                    //<- Contact me for new PP licens't
                    return ExpiredPermanentLicenseMessage(bDoDialog, sProgramName, dtReleaseDate, "Check 3", out sError);
                    
                }
                else if (cl.Status != LogicNP.CryptoLicensing.LicenseStatus.Valid)
                {
                    // Any other status, BadCode for example, shows the status and offers a new
                    // license ID. If the user ignores it, bLicensed is cleared and access is
                    // refused.
                    string sTitle = "Your license ID needs to be updated";
                    string sMessage = "License Error: " + cl.Status;
                    if (cl.Status == LogicNP.CryptoLicensing.LicenseStatus.BadCode)
                    {
                        sTitle = "Your license ID is not valid.";
                        sMessage = "";
                    }
                    int nTD = DMUtil.DoTaskDialog(sProgramName, sTitle, sMessage, "Enter new license ID", "Ignore and continue working", 2);
                    if (nTD == DMUtil.TASKDIALOG_OPTION_1)
                    {
                        Activate(sProgramName);
                        return Check(bDoDialog, sProgramName, dtReleaseDate, out sError);
                    }

                    bLicensed = false;
                    return false;
                }
            }

            return false;
		}

        /// <summary>
        /// Marks analytics as demo on every call, but tracks the trial event only once, using the
        /// registry flag "demo" as the guard.
        /// </summary>
        static void LogDemo()
        {
            DMAnalytics.SetDemoProperty(true);

            if (DMUtil.RegGetBool("demo") == false)
            {
                DMAnalytics.Track("Trial Activated");
                DMUtil.RegPut("demo", true);
            }
        }
        /// <summary>
        /// Shown when the permanent license expired before this build's release date. Only choice 1
        /// can return true, by activating and re-entering Check. sBodyText tells support which
        /// caller raised the dialog, for example "Check 2".
        /// </summary>
        static bool ExpiredPermanentLicenseMessage(bool bDoDialog, string sProgramName, DateTime dtReleaseDate, string sBodyText, out string sError)
        {
            sError = "";

            int nTD = DMUtil.DoTaskDialog(sProgramName, "Expired Permanent License",
                "You are not licensed to use this version of DorleRa " + 
                sProgramName + ".\n\n" +
                "Reinstall an older version of DorleRa " + sProgramName + ", or contact DorleRa Software to obtain a new license.\n\n" +
                "1-800-555-0100 x2\nsupport@vendor.example",
                "Enter new license ID",
                "Visit the purchasing page on our website",
                "Ask for help",
                3);
            if (nTD == DMUtil.TASKDIALOG_OPTION_1)
            {
                Activate(sProgramName);
                return Check(bDoDialog, sProgramName, dtReleaseDate, out sError);
            }
            else if (nTD == DMUtil.TASKDIALOG_OPTION_2)
            {
                DMLicense.BrowseToBuyNowPage(sProgramName);
            }
            else if (nTD == DMUtil.TASKDIALOG_OPTION_3)
            {
                DMUtil.EmailTaskDialog(sProgramName, "Expired Permanent License",
                    "Contact us and we can help you get this error resolved.",
                    sProgramName + ": Expired Permanent License",
                    "Expired permanent license.\nLicense ID: " +
                    cl.LicenseCode + "\nLicense Expiration Date: " +
                    cl.DateExpires.ToShortDateString() + 
                    "\nSoftware Release Date: " +
                    dtReleaseDate.ToShortDateString() + "\n" +
                    sBodyText);
            }

            // Choices 2 and 3, and closing the dialog, all refuse.
            return false;
        }

        /// <summary>
        /// Opens the purchase page for the given program name. A name that isn't listed opens
        /// nothing.
        /// </summary>
        public static void BrowseToBuyNowPage(string sProgramName)
        {
            if (sProgramName == "Electrical")
            {
                DMUtil.Browse("https://www.vendor.example/products/electrical/index.html");
            }
            else if (sProgramName == "Electrical RT")
            {
                DMUtil.Browse("https://www.vendor.example/revit/index.html");
            }
            else if (sProgramName == "HVAC")
            {
                DMUtil.Browse("https://www.vendor.example/products/hvac/index.html");
            }
            else if (sProgramName == "Plumbing")
            {
                DMUtil.Browse("https://www.vendor.example/products/plumbing/index.html");
            }
            else if (sProgramName == "Photometrics")
            {
                DMUtil.Browse("http://photometrics.vendor.example/buy-now/");
            }
        }

        /// <summary>
        /// Wipes both stores: the CryptoLicense evaluation data and license are reset and removed,
        /// with each pair of calls made twice; the pp data is cleared and the object dropped; and
        /// the cache is cleared. The next CreateLicense or Load builds pp again.
        /// </summary>
        public static void Remove()
        {
            cl.ResetEvaluationInfo();
            cl.Remove();
            cl.ResetEvaluationInfo();
            cl.Remove();

            pp.Clear();
            pp = null;

            bLicensed = false;
        }

        /// <summary>
        /// Releases the floating seat. If no session is in memory, it loads the licenses and, when
        /// a certificate file exists, rebuilds the session from that file, so a seat held by an
        /// earlier run can still be closed.
        /// </summary>
        public static void CloseNetworkSession(string sProgramName, bool bDisplayError)
        {
            if (session == null)
            {
                Load(sProgramName);
                if (File.Exists(pp.sAppDataFloatingLicense))
                {
                    //<- Load certificate
                    NetworkSessionCertificate oNetworkSessionCertificate = new NetworkSessionCertificate(ProtectionPLUSLicense.key,
                        pp.sAppDataFloatingLicense,
                        true,
                        true);

                    session = new NetworkSession(ProtectionPLUSLicense.key,
                        true,
                        true,
                        new List<SystemIdentifierAlgorithm>(new SystemIdentifierAlgorithm[] {
                                                new NicIdentifierAlgorithm(),
                                                new ComputerNameIdentifierAlgorithm(),
                                                new HardDiskVolumeSerialIdentifierAlgorithm(),
                                                }),
                        pp.sAppDataFloatingLicense,
                        true);
                }
            }
            if (session != null)
            {
                WebServiceHelper wsh = new WebServiceHelper();
                XmlNetworkFloatingService xml = wsh.CreateXmlNetworkFloatingServiceObject();

                //<- Release license concurrency count.
                if (!session.CloseSession(xml))
                {
                    // The close error is shown only when the caller asks for it and the license in
                    // use is floating; every call inside Check passes false.
                    if (bDisplayError && bFloating)
                    {
                            MessageBox.Show("Error closing session.\n\n" + session.LastError.ToString(),
                                                    "DorleRa " + sProgramName);
                    }
                }
                // Cleared and nulled whatever CloseSession returned, so the next floating check
                // opens a fresh session.
                session.ClearSession();
                session = null;
            }
        }


        /// <summary>
        /// Overload for callers that only need the pass/fail result.
        /// </summary>
        static bool ValidateNetworkSession(string sProgramName)
        {
            String sError;
            return ValidateNetworkSession(sProgramName, out sError);
        }

        /// <summary>
        /// Validates the static session field, which every caller has just polled. sError receives
        /// support diagnostics only on failure.
        /// </summary>
        static bool ValidateNetworkSession(string sProgramName, out string sError)
        {
            sError = "";

            NetworkSessionValidation validation = new NetworkSessionValidation(session,
                                                       null,
                                                       null);

            if (validation.Validate())
            {
                //<- Currently, this only helps us to know when to start reporting it back.
                //<- In the future, could be used for allowing access to specific functions only if validated session.
                //<- When that happens, we would need to load the certificate for verification purposes and use this to ensure it's all up to date.
                NetworkSessionValidated = true;
                // A success resets the failure count, so only consecutive failures count toward
                // the limit.
                NetworkSessionFails = 0;

                return true;
            }
            
            //<- If we were validated, allow a couple times of the floating server being unavailable
            //<- We can (in the future) use this to have a no-network period of time where network users can use it
            //<- I don't think we need it now.  All clients are using Internet.
            if (NetworkSessionValidated)
            {
                // Tolerance after an earlier success. Failures 1 to 4 return true. On the fifth
                // failure in a row, with the counter already at 4, the counter and the flag reset
                // and the failure is reported.
                if (NetworkSessionFails < 4)
                {
                    NetworkSessionFails += 1;
                    return true;
                }

                //<- Otherwise they have failed 5 times now.
                NetworkSessionFails = 0;
                NetworkSessionValidated = false;
            }

            // Builds multi-line support text: the error number and text, and the session ID; extra
            // certificate dates for 9301 or the pp end date for 9203; then the extended number and
            // up to two levels of inner exceptions, with NULL written where one is missing. An
            // ErrorNumber of 0 leaves sError empty.
            if (validation.LastError == null)
            {
                sError = "Unknown error.";
            }
            else
            {
                if (validation.LastError.ErrorNumber != 0)
                {
                    sError = "Error Code " + validation.LastError.ErrorNumber;
                    sError = sError + "\n" + validation.LastError;
                    sError = sError + "\nSession ID: " + session.Certificate.SessionID;
                    
                    if (validation.LastError.ErrorNumber == 9301)
                    {
                        sError = sError + "\nCurrent System Date: " + DateTime.UtcNow;
                        sError = sError + "\nAllocated Date: " + session.Certificate.AllocatedDate;
                        sError = sError + "\nAllocated Until Date: " + session.Certificate.AllocatedUntilDate;
                        sError = sError + "\nLast Poll Date: " + session.Certificate.LastPollDate;
                    }
                    else if (validation.LastError.ErrorNumber == 9203)
                    {
                        sError = sError + "\nYour license expired on " + pp.EffectiveEndDate.ToShortDateString() + ".";
                    }

                    sError = sError + "\n\nExtended Error Code " + validation.LastError.ExtendedErrorNumber;

                    if (validation.LastError.ErrorException != null)
                    {
                        sError = sError + "\n\nException: " + validation.LastError.ErrorException.Message;
                        if (validation.LastError.ErrorException.InnerException != null)
                        {
                            sError = sError + "\n\nInner Exception: " + validation.LastError.ErrorException.InnerException.Message;
                            if (validation.LastError.ErrorException.InnerException.InnerException != null)
                            {
                                sError = sError + "\n\nInner Inner Exception: " + validation.LastError.ErrorException.InnerException.InnerException.Message;
                            }
                            else
                            {
                                sError = sError + "\n\nInner Inner Exception: NULL";
                            }
                        }
                        else
                        {
                            sError = sError + "\n\nInner Exception: NULL";
                        }
                    }
                    else
                    {
                        sError = sError + "\n\nException: NULL";
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Trial-expired dialog. Choice 1 activates and rechecks without the license form, choice 2
        /// opens a prefilled support email, and every other choice returns false.
        /// </summary>
        public static bool TaskDialog_ExpiredDemo(string sProgramName, DateTime dtReleaseDate)
        {
            int nTD = DMUtil.DoTaskDialog(sProgramName, "Your 30 day trial license has expired.",
                "If you would like to extend it, contact us directly.\n\n" +
                "We know 30 days is often not enough time and are happy to extend your trial.\n\n" +
                "Phone number: 800-555-0100 x1",
                "Enter new license ID",
                "Send an email to support@vendor.example",
                "Ignore and continue working",
                3);
            if (nTD == DMUtil.TASKDIALOG_OPTION_1)
            {
                Activate(sProgramName);
                // Uses the short Check overload, so the outcome code of the recheck is dropped.
                return Check(false, sProgramName, dtReleaseDate);
            }
            else if (nTD == DMUtil.TASKDIALOG_OPTION_2)
            {
                DMUtil.EmailTaskDialog("Trial license has expired.", "", "Expired DorleRa " + sProgramName + " Trial",
                    "My trial of DorleRa " + sProgramName + " has expired. I need a little more time to evaluate the software. Can you send me an extension?" +
                    "\n\n<Please provide a little more information about your use here. Have you used it on any projects? Are you having any trouble with the add-in?>");
            }

            return false;
        }

        /// <summary>
        /// Writes the program's fallback CryptoLicense code to storage unless a permanent license
        /// (feature 1) is present. It is called after pp succeeds, so UseFallbackLicense has a
        /// valid CryptoLicense if pp fails later. Evaluation data is reset before the code is
        /// saved.
        /// </summary>
        public static void SetFallbackLicense(string sProgramName)
		{
            // Loads first so IsFeaturePresentEx sees the stored license and not leftover in-memory
            // state.
            cl.Load();
            if (cl.IsFeaturePresentEx(1))
            {
                //<- Should never be reachable
                return;
            }
            else
            {
                cl.Remove(); //<- Must check for the permanent feature before this step
                if (sProgramName == "Electrical")
                {
                    cl.LicenseCode = "<FALLBACK_LICENSE_CODE_ELECTRICAL>";
                }
                else if (sProgramName == "Electrical RT")
                {
                    cl.LicenseCode = "<FALLBACK_LICENSE_CODE_ELECTRICAL_RT>";
                }
                else if (sProgramName == "HVAC")
                {
                    cl.LicenseCode = "<FALLBACK_LICENSE_CODE_HVAC>";
                }
                else if (sProgramName == "Plumbing")
                {
                    cl.LicenseCode = "<FALLBACK_LICENSE_CODE_PLUMBING>";
                }
                else if (sProgramName == "Photometrics")
                {
                    cl.LicenseCode = "<FALLBACK_LICENSE_CODE_PHOTOMETRICS>";
                }

                cl.ResetEvaluationInfo();

                cl.Save();
            }
		}
		
		/// <summary>
		/// Decides when pp cannot, based on the CryptoLicense status. A permanent license is
		/// accepted only if it expires after the release date; otherwise the expired-permanent
		/// dialog runs. A valid safety code returns true after an optional warning. Anything else
		/// shows a diagnostic dialog and returns false. sDisplayError is meant for the user and
		/// sEmailError for the support email.
		/// </summary>
		public static bool UseFallbackLicense(string sProgramName, DateTime dtReleaseDate, string sDisplayError, string sEmailError)
        {
            //<- Use license file
            cl.Load();
            if (cl.Status == LogicNP.CryptoLicensing.LicenseStatus.FeatureNotPresent && cl.IsFeaturePresentEx(1))
            {
                //<- if permanent license//<- that has expired, give warning and offer to enter a new license id
                //<- Or just bail anyway
                if (cl.DateExpires > dtReleaseDate)
                {
                    // Only this branch caches bLicensed; for the others, Check caches its result
                    // at the end.
                    bLicensed = true;
                    return true;
                }
                string sError;
                // bDoDialog is passed as true, so choosing a new license ID there forces the full
                // check.
                return ExpiredPermanentLicenseMessage(true, sProgramName, dtReleaseDate, "UseFallbackLicense", out sError);
            }
            else if (cl.Status == LogicNP.CryptoLicensing.LicenseStatus.Valid)
            {
                // Recorded for AboutString. The safety code is accepted whatever the user picks in
                // the dialogs below.
                bUsingSafety = true;
                sSafetyLicenseReason = sDisplayError;

                //<- Safety license used when there is a network connection error.
                if (cl.HasMaxUniqueUsageDays)
                {
                    // Warns only in the last week of unique usage days: 7 remaining shows the
                    // dialog, 8 does not.
                    if (cl.RemainingUniqueUsageDays < 8)
                    {
                        int nTD = DMUtil.DoTaskDialog(sProgramName, "License Error", sDisplayError + 
                            "\n\nSafety license in use.\n\nIt will work for " + cl.RemainingUniqueUsageDays + 
                            " more " + DMUtil.MakePlural(cl.RemainingUniqueUsageDays, "day", "days") + 
                            ".\n\nPress the \"Ask for help\" button before the number of days reaches 0.",
                            "Ask for help",
                            "Ignore and continue working",
                            2);
                        if (nTD == DMUtil.TASKDIALOG_OPTION_1)
                        {
                            DMUtil.EmailTaskDialog("Safety license is in use.", "", sProgramName + " License Error", "License Error",
                                "Safety license in use.\n\n" + "License ID: " + 
                                pp.LicenseID + "\n\n" + sEmailError);
                        }
                    }
                }
                else if (cl.HasDateExpires)
                {
                    // Date-limited safety codes warn on every use, unlike codes limited by usage
                    // days.
                    int nTD = DMUtil.DoTaskDialog(sProgramName, "License Error", 
                        sDisplayError + "\nSafety license in use.\n\nIt expires on " + cl.DateExpires.ToShortDateString(),
                         "Ask for help",
                         "Ignore and continue working",
                         2);
                    if (nTD == DMUtil.TASKDIALOG_OPTION_1)
                    {
                        DMUtil.EmailTaskDialog("Safety license is in use.", "", sProgramName + " License Error", "License Error",
                            "Safety license in use.\n\n" + "License ID: " + pp.LicenseID + "\n\n" + sEmailError);
                    }
                }
                else
                {
                    int nTD = DMUtil.DoTaskDialog(sProgramName, "License Error", sDisplayError + 
                        "\nYour safety license is not properly configured." + 
                        "\n\nPress the \"Ask for help\" button for assistance with this error.",
                         "Ask for help",
                         "Ignore and continue working",
                         2);
                    if (nTD == DMUtil.TASKDIALOG_OPTION_1)
                    {
                        DMUtil.EmailTaskDialog("Safety license is not configured properly.", "", sProgramName + " License Error", "License Error",
                            "Safety license in use.\n\n" + "License ID: " + pp.LicenseID + "\n\n" + sEmailError);
                    }
                }
                
                // True even for a safety code with no limit configured; the dialog above only
                // reports that.
                return true;
            }
            else // is expired
            {
                // Expired or otherwise unusable safety code: a diagnostic dialog, then refusal.
                DMUtil.EmailDiagnosticTaskDialog(sProgramName, "Safety License Has Expired",
                    "Your safety license has expired.\n\n" +
                    "Press the \"Ask for help\" button for assistance with this error.\n\n" +
                    "We are available M-F, 9am to 5pm Eastern time.\n\n" +
                    "1-800-555-0100 x2\nsupport@vendor.example",
                    "Safety License Has Expired",
                    "Expired safety license.\n\n" + "License ID: " + 
                    pp.LicenseID + "\n\n" + sEmailError);

                return false;
            }
		}
        /// <summary>
        /// Builds both license objects lazily. The program name matters only on the first call;
        /// later calls with another name keep the existing keys.
        /// </summary>
        private static void CreateLicense(string sProgramName)
        {
            if (cl == null)
            {
                cl = new CryptoLicense();

                if (sProgramName == "Electrical")
                {
                    cl.ValidationKey = "<VALIDATION_KEY_ELECTRICAL>";
                }
                else if (sProgramName == "Electrical RT")
                {
                    cl.ValidationKey = "<VALIDATION_KEY_ELECTRICAL_RT>";
                }
                else if (sProgramName == "HVAC")
                {
                    cl.ValidationKey = "<VALIDATION_KEY_HVAC>";
                }
                else if (sProgramName == "Plumbing")
                {
                    cl.ValidationKey = "<VALIDATION_KEY_PLUMBING>";
                }
                else if (sProgramName == "Photometrics")
                {
                    cl.ValidationKey = "<VALIDATION_KEY_PHOTOMETRICS>";
                }

                // Stores the CryptoLicense in .NET isolated storage.
                cl.StorageMode = LicenseStorageMode.IsolatedStorage;
            }

            if (pp == null)
            {
                // On a virtual machine, pp is bound to the computer name and user name instead of
                // its default identifiers. The same choice is repeated wherever pp is created
                // again.
                if (ProtectionPLUSLicense.IsVM())
                {
                    pp = new ProtectionPLUSLicense(sProgramName,
                            new System.Collections.Generic.List<com.softwarekey.Client.Licensing.SystemIdentifierAlgorithm>(
                                new SystemIdentifierAlgorithm[] {
                                                                    new ComputerNameIdentifierAlgorithm(),
                                                                    new UserNameIdentifierAlgorithm(),
                                                                }));
                }
                else
                {
                    pp = new ProtectionPLUSLicense(sProgramName);
                }
            }
        }

        /// <summary>
        /// Creates the objects if needed and loads both stores, ignoring the load results. Callers
        /// read Status, LastError and the other properties afterwards.
        /// </summary>
        public static void Load(string sProgramName)
        {
            //<- Initialize
            CreateLicense(sProgramName);

            cl.Load();
            pp.Load();
        }

        /// <summary>
        /// Loads both stores and shows the activation form modally through AutoCAD. It returns
        /// nothing, so callers run Check again to see the outcome.
        /// </summary>
        public static void Activate(string sProgramName)
        {
            //<- Initialize
            CreateLicense(sProgramName);

            cl.Load();
            pp.Load();

            LicenseActivateForm dlg = new LicenseActivateForm(sProgramName);
            Autodesk.AutoCAD.ApplicationServices.Application.ShowModalDialog(dlg);
            dlg.Dispose();
        }

        /// <summary>
        /// Handles the activation form's button. Codes that start with a digit are pp license IDs,
        /// optionally followed by ':' and a CryptoLicense code; any other code is saved directly as
        /// a CryptoLicense code. On success it closes the dialog and clears bLicensed so the next
        /// Check evaluates the new license.
        /// </summary>
        public static void btnActivate_Click(Form dialog, TextBox textLicenseCode, TextBox textPassword,
                     string sProgramName, TextBox textEmail)
        {
            if (textEmail.Text != "")
            {
                // The email is stored even when activation fails later.
                DMUtil.RegPut("email", textEmail.Text);
            }

            if (textLicenseCode.Text == "")
            {
                System.Windows.Forms.MessageBox.Show(dialog,
                    "Copy your license ID from the email we sent to this dialog box.",
                    "DorleRa " + sProgramName);
                textLicenseCode.Focus();
                textLicenseCode.SelectAll();

                return;
            }

            string sLicense = textLicenseCode.Text;
            // Spaces and tabs are removed so pasted codes work; for example, " 123 45:AB CD"
            // becomes "12345:ABCD".
            sLicense = sLicense.Replace(" ", "");
            sLicense = sLicense.Replace("\t", "");
            
            if (sLicense.Length > 0 && Char.IsDigit(sLicense[0]))
            {
                // pp IDs need a password. Without one, the user can open the request page for the
                // program, and focus returns to the password box either way.
                if (textPassword.Text == "")
                {
                    int nTD = DMUtil.DoTaskDialog(sProgramName, "Activation Password Needed", "This license ID requires an activation password.", 
                        "Request activation password", "Enter activation password", 2);
                    if (nTD == DMUtil.TASKDIALOG_OPTION_1)
                    {
                        if (sProgramName == "Electrical")
                        {
                            DMUtil.Browse("http://www.vendor.example/license/electrical.html");
                        }
                        else if (sProgramName == "HVAC")
                        {
                            DMUtil.Browse("http://www.vendor.example/license/hvac.html");
                        }
                        else if (sProgramName == "Plumbing")
                        {
                            DMUtil.Browse("http://www.vendor.example/license/plumbing.html");
                        }
                        else if (sProgramName == "Photometrics")
                        {
                            DMUtil.Browse("http://www.vendor.example/license/photometrics.html");
                        }
                    }
                    
                    textPassword.Focus();
                    textPassword.SelectAll();

                    return;
                }

                //<- Create installation name
                String sInstallationName = "";
                if (textEmail.Text != "")
                {
                    sInstallationName = sInstallationName + textEmail.Text + ", ";
                }

                sInstallationName = sInstallationName + System.Environment.UserName + ", " + System.Environment.MachineName;
                // The installation name is the email when given, then the user name and machine
                // name, comma-separated.
                pp.InstallationName = sInstallationName;

                // Splits hybrid codes: "12345:ABCD" gives pp ID 12345 through atoi and
                // CryptoLicense code "ABCD", while a plain "12345" gives a single part.
                string []asGuid = sLicense.Split(':');
                string sActivationPassword = textPassword.Text;
                sActivationPassword = sActivationPassword.Replace(" ", "");
                sActivationPassword = sActivationPassword.Replace("\t", "");
                bool bSuccess = pp.ActivateOnline(DMUtil.atoi(asGuid[0]), sActivationPassword);
                bool bLoadSuccess = false;
                string sError = "";

                //<- Is the activation successful?
                if (bSuccess == true)
                {
                    //<- Create a new Protection Plus object to create a fresh Protection Plus license file
                    if (ProtectionPLUSLicense.IsVM())
                    {
                        pp = new ProtectionPLUSLicense(sProgramName,
                                new System.Collections.Generic.List<com.softwarekey.Client.Licensing.SystemIdentifierAlgorithm>(
                                    new SystemIdentifierAlgorithm[] {
                                                                    new ComputerNameIdentifierAlgorithm(),
                                                                    new UserNameIdentifierAlgorithm(),
                                                                }));
                    }
                    else
                    {
                        pp = new ProtectionPLUSLicense(sProgramName);
                    }
                    // The load error text is kept for the failure email below.
                    bLoadSuccess = pp.Load(out sError);
                }

                //<- Did the PP license file load successfully?
                if (bSuccess == true && bLoadSuccess == true)
                {
                    DMAnalytics.SetTrait(DMAnalytics.Traits.ppLicenseId, pp.LicenseID.ToString());
                    string s = "\n\n" + pp.Customer.CompanyName;
                    // Builds the success text: company name, then the count with singular or
                    // plural, for example "3 Licenses".
                    s = s + "\n" + pp.QuantityOrdered + DMUtil.MakePlural(pp.QuantityOrdered, " License", " Licenses");

                    //<- Use hybrid license for activation.
                    //<- This allows us to generate a different CryptoLicense file than the PP
                    if (asGuid.Length < 2)
                    {
                        // With no CryptoLicense part, the program's fallback code is stored as the
                        // safety license.
                        SetFallbackLicense(sProgramName);
                        if (pp.EffectiveEndDate != DateTime.MinValue)
                        {
                            s = s + "\nExpires on " + pp.EffectiveEndDate.ToShortDateString();
                        }
                    }
                    else
                    {
                        // Hybrid code: the given CryptoLicense code is saved. If that save fails,
                        // the fallback code is used instead and the text says "Expires" rather
                        // than "Permanent license".
                        cl.LicenseCode = asGuid[1];
                        bool bOK = cl.Save();
                        if (bOK == true)
                        {
                            if (pp.EffectiveEndDate != DateTime.MinValue)
                            {
                                s = s + "\nPermanent license\nSupport and upgrades expire on " + pp.EffectiveEndDate.ToShortDateString();
                            }
                        }
                        else
                        {
                            SetFallbackLicense(sProgramName);

                            if (pp.EffectiveEndDate != DateTime.MinValue)
                            {
                                s = s + "\nExpires on " + pp.EffectiveEndDate.ToShortDateString();
                            }
                        }
                    }

                    System.Windows.Forms.MessageBox.Show(dialog, "License installed." + s, "DorleRa " + sProgramName);
                    dialog.Close();
                    // Clearing the cache makes the next Check run the full path with the new
                    // license.
                    bLicensed = false;

				    return;

                }
                else
                {
                    // Failure: builds Activated/Loaded status lines for the support email and adds
                    // the load error text when there is one.
                    String s = "\n\nActivated: ";
                    String s2 = "\nLoaded: ";
                    if (bSuccess == true)
                    {
                        s = s + "Success";
                    }
                    else
                    {
                        s = s + "Failed";
                    }
                    if (bLoadSuccess == true)
                    {
                        s2 = s2 + "Success";
                    }
                    else
                    {
                        s2 = s2 + "Failed";
                        if (sError != "")
                        {
                            s2 = s2 + "\n" + sError;
                        }
                    }

                    //<- For new licenses with hybrid solution, use the Crypto license code instead.
                    //<- In case an error is shown when saving because they were already using an issued Crypto.Code license
                    if (asGuid.Length > 1)
                    {
                        // Hybrid failure: sLicense becomes the CryptoLicense part, and execution
                        // falls through to the CryptoLicense save path below, so that part can
                        // still license the program.
                        sLicense = asGuid[1];
                    }
                    else
                    {
                        // Extended error 5013 is reported as the activation limit and 5019 as
                        // expiry. Both end the activation with bLicensed cleared.
                        if (pp.LastError != null && pp.LastError.ExtendedErrorNumber == 5013)
                        {
                            int nTD = DMUtil.DoTaskDialog(sProgramName, "You have reached the maximum number of activations for your license.", 
                                "Contact us and we will increase your activation limit.\n\nPhone number: 800-555-0100 x2",
                                "Send an email to support@vendor.example", "Cancel", 2);
                            if (nTD == DMUtil.TASKDIALOG_OPTION_1)
                            {
                                DMUtil.EmailTaskDialog("Error activating license.", "", "Activation Limit Reached",
                                    "I have reached the maximum number of activations on my license. Can you please increase my activation limit for me?" +
                                    "\n\nLicense ID: " + sLicense);
                            }

                            bLicensed = false;
                            return;


                        }
                        if (pp.LastError != null && pp.LastError.ExtendedErrorNumber == 5019)
                        {
                            int nTD = DMUtil.DoTaskDialog(sProgramName, "Your license has expired.", 
                                "Contact us to renew your subscription.\n\nPhone number: 800-555-0100 x2",
                                "Send an email to support@vendor.example", "Cancel", 2);
                            if (nTD == DMUtil.TASKDIALOG_OPTION_1)
                            {
                                DMUtil.EmailTaskDialog("License has expired.", "",
                                    "License Expired",
                                    "My license has expired. Can you please help me renew it?\n\nLicense ID: " + pp.LicenseID +
                                    "\n\nExpiration Error Code 3\nExpiration Date: " + pp.EffectiveEndDate.ToString("d") + pp.GetError());
                            }

                            bLicensed = false;
                            return;
                        }

                        // With no LastError, a generic failure email is offered. With one, its
                        // text is added, and 5008 moves focus back to the license ID box.
                        if (pp.LastError == null)
                        {
                            DMUtil.EmailTaskDialog(sProgramName, "Activation Failed", "Error activating license.", "License Activation Failed",
                                "My license activation failed.\n\nLicense ID: " + sLicense + "\nPassword: " + sActivationPassword +
                                "\n\npp.LastError is null." + s + s2, "Try activating again");

                            return;
                        }

                        DMUtil.EmailTaskDialog(sProgramName, "Activation Failed", "Error activating license." + pp.GetError(),
                            "License Activation Failed", "My license activation failed.\n\nLicense ID: " + sLicense + "\nPassword: " + sActivationPassword + 
                            pp.GetError() + s + s2, "Try activating again");

                        //<- Select license code here
                        if (pp.LastError.ExtendedErrorNumber == 5008)
                        {
                            textLicenseCode.Focus();
                            textLicenseCode.SelectAll();
                        }

                        return;
                    }
                }
            }

            // CryptoLicense path. The previous code is kept so it can be restored if the new one
            // is rejected.
            string sPrevious = cl.LicenseCode;

            //<- Save license code
            cl.LicenseCode = sLicense;
            // A failed save is reported, but the status checks below still run on the code in
            // memory.
            bool bSaved = cl.Save();
            if (!bSaved)
            {
                DMUtil.EmailTaskDialog(sProgramName, "Error Saving License",
                    "Error saving license.\n\nError Code: " + cl.Status, 
                    "Error Saving CL License", "There was an error saving my CL license file.\n\n" +
                    "CL Error Code: " + cl.Status + "\n\nLicense ID: " + sLicense);
            }
            // Valid code: the analytics trait and optional contact ID are stored, and pp is
            // cleared so Check decides from the CryptoLicense. The message shows whichever limit
            // the code carries, checking date first, then unique usage days, then usage days.
            if (cl.Status == LogicNP.CryptoLicensing.LicenseStatus.Valid)
            {
                DMAnalytics.SetTrait(DMAnalytics.Traits.cryptoLicenseId, cl.LicenseCode);
                string sHSContactID = cl.GetUserDataFieldValue("HSContactID", "#");
                if (sHSContactID != null && sHSContactID != "")
                {
                    DMUtil.RegPut("HSContactID", sHSContactID);
                    DMAnalytics.HSContactID = sHSContactID;
                }

                //<- Clear Protection Plus License now with new key
                pp.Clear();

                String s = "";
                if (cl.HasDateExpires)
                {
                    s = "\n\nLicense expires on " + cl.DateExpires.ToShortDateString() + ".";
                }
                else if (cl.HasMaxUniqueUsageDays)
                {
                    if (cl.RemainingUniqueUsageDays == 0)
                    {
                        s = "\n\nLicense has expired.";
                    }
                    else
                    {
                        s = "\n\nLicense expires after " + cl.RemainingUniqueUsageDays + " more " + DMUtil.MakePlural(cl.RemainingUniqueUsageDays, "day", "days") + " of use.";
                    }
                }
                else if (cl.HasMaxUsageDays)
                {
                    if (cl.RemainingUsageDays == 0)
                    {
                        s = "\n\nLicense has expired.";
                    }
                    else
                    {
                        // Usage days are shown as a date counted from now; for example, 10
                        // remaining days gives today's UTC date plus ten.
                        s = "\n\nLicense expires on " + DateTime.UtcNow.AddDays(cl.RemainingUsageDays).ToShortDateString() + ".";
                    }
                }
                System.Windows.Forms.MessageBox.Show(dialog, "License installed." + s, "DorleRa " + sProgramName);
                dialog.Close();
                bLicensed = false;
            }
            //<- If a full permanent license was installed, this will allow it to expire, potentially
            //<- allowing the user to load a newer version if they are still in the expiration period.
            else if (cl.Status == LogicNP.CryptoLicensing.LicenseStatus.FeatureNotPresent && cl.IsFeaturePresentEx(1))
            {
                // A permanent code whose support period has ended is accepted too, and pp is
                // cleared the same way.
                pp.Clear();
                System.Windows.Forms.MessageBox.Show(dialog, "Permanent license installed.\n\nSupport and upgrades expired on " + cl.DateExpires.ToShortDateString() + ".", "DorleRa " + sProgramName);
                dialog.Close();
                bLicensed = false;
            }
			else
			{
                // Rejected code. BadCode reselects the text box, and every rejection restores and
                // saves the previous code.
                if (cl.Status == LogicNP.CryptoLicensing.LicenseStatus.BadCode)
                {
                    DMUtil.EmailTaskDialog(sProgramName, "Invalid License ID", "The license ID that was entered is not valid.",
                            "Invalid License ID", "My license ID is invalid.\n\nLicense ID: " + sLicense);
                    
                    textLicenseCode.Focus();
                    textLicenseCode.SelectAll();
                }
                else
                {
                    DMUtil.EmailTaskDialog(sProgramName, "License Error", "There was an error with the license ID that was entered.\n\nError Code: " + cl.Status,
                            "License Error", "My license ID is invalid.\n\nError Code: " + cl.Status + "\n\nLicense ID: " + sLicense);
                }
				cl.LicenseCode = sPrevious;
				cl.Save();
			}
			
			//<- Load the license code back
			bool bLoaded = cl.Load();

            //<- Ignore this.  If there is error loading a Crypto.Code file, we are going to fall back to PP.Code now
            if (!bLoaded)
            {
                // A load failure is only reported; the method returns normally either way.
                DMUtil.EmailTaskDialog(sProgramName, "License Loading Error", "There was an error loading the license.\n\nError Code: " + cl.Status,
                    "License Loading Error", "There was an error loading my license.\n\nError Code: " + cl.Status + "\n\nLicense ID: " + sLicense);
            }
        }

        /// <summary>
        /// Drops the pp license by clearing it and replacing it with a new, unloaded object, then
        /// deactivates and saves the CryptoLicense. It doesn't call CreateLicense, so cl and pp
        /// must already exist.
        /// </summary>
        public static void CreateExpiredLicense(string sProgramName)
        {
            pp.Clear();
            if (ProtectionPLUSLicense.IsVM())
            {
                pp = new ProtectionPLUSLicense(sProgramName,
                        new System.Collections.Generic.List<com.softwarekey.Client.Licensing.SystemIdentifierAlgorithm>(
                            new SystemIdentifierAlgorithm[] {
                                                                    new ComputerNameIdentifierAlgorithm(),
                                                                    new UserNameIdentifierAlgorithm(),
                                                                }));
            }
            else
            {
                pp = new ProtectionPLUSLicense(sProgramName);
            }

            cl.Deactivate();
            cl.Save();
        }

        /// <summary>
        /// Text for the expiry line. When pp loads, only its end date is used. Otherwise the
        /// CryptoLicense limit is described, checking date, then unique usage days, then usage
        /// days. pp must already exist.
        /// </summary>
        public static string GetExpirationText()
        {
            if (pp.Load())
            {
                if (pp.EffectiveEndDate != DateTime.MinValue)
                {
                    return "License expires on " + pp.EffectiveEndDate.ToShortDateString() + ".";
                }
            }
            else
            {
                if (cl.HasDateExpires)
                {
                    return "License expires on " + cl.DateExpires.ToShortDateString() + ".";
                }
                else if (cl.HasMaxUniqueUsageDays)
                {
                    if (cl.RemainingUniqueUsageDays == 0)
                    {
                        return "License has expired.";
                    }
                    else
                    {
                        return "License expires after " + cl.RemainingUniqueUsageDays + " more " + DMUtil.MakePlural(cl.RemainingUniqueUsageDays, "day", "days") + " of use.";
                    }
                }
                else if (cl.HasMaxUsageDays)
                {
                    if (cl.RemainingUsageDays == 0)
                    {
                        return "License has expired.";
                    }
                    else
                    {
                        return "License expires on " + DateTime.UtcNow.AddDays(cl.RemainingUsageDays).ToShortDateString() + ".";
                    }
                }
            }
            // Also returned when pp loads but has no end date.
            return "License is not currently installed.";
        }

        /// <summary>
        /// About-box text: licensee, license count (marked "Floating" for floating pp licenses) and
        /// expiry. It uses pp when pp loads and the CryptoLicense user data fields otherwise.
        /// Safety-license details are added only on the pp path, after UseFallbackLicense has set
        /// bUsingSafety.
        /// </summary>
        public static string AboutString(string sProgramName)
        {
            Load(sProgramName);

            string sLicensedTo = "";
            string sLicenseCount = "";
            string sExpires = "";
            if (pp.Load())
            {
                sLicensedTo = "\nLicensed to " + pp.Customer.CompanyName + "\nLicense ID " + pp.LicenseID;
                if (pp.IsFloating())
                {
                    sLicenseCount = "\n" + pp.QuantityOrdered + " Floating" + DMUtil.MakePlural(pp.QuantityOrdered, " License", " Licenses");
                }
                else
                {
                    sLicenseCount = "\n" + pp.QuantityOrdered + DMUtil.MakePlural(pp.QuantityOrdered, " License", " Licenses");
                }
                if (pp.EffectiveEndDate != DateTime.MinValue)
                {
                    // A permanent CryptoLicense next to pp turns the pp end date into the end of
                    // support and upgrades, worded in past or future tense by comparison with
                    // local time now.
                    if (cl.IsFeaturePresentEx(1))
                    {
                        if (pp.EffectiveEndDate < DateTime.Now)
                        {
                            sExpires = "\nPermanent license\nSupport and upgrades expired on " + pp.EffectiveEndDate.ToShortDateString();
                        }
                        else
                        {
                            sExpires = "\nPermanent license\nSupport and upgrades expire on " + pp.EffectiveEndDate.ToShortDateString();
                        }
                    }
                    else
                    {
                        sExpires = "\nLicense expires on " + pp.EffectiveEndDate.ToShortDateString();
                    }
                }

                if (bUsingSafety)
                {
                    sExpires = sExpires + "\n\n";
                    if (sSafetyLicenseReason != "")
                    {
                        sExpires = sExpires + sSafetyLicenseReason + "\n";
                    }
                    else
                    {
                        // bUsingSafety is set but no reason was recorded, so a neutral line is
                        // shown.
                        sExpires = sExpires + "License is properly configured.\n";
                    }

                    if (cl.HasDateExpires)
                    {
                        sExpires = sExpires + "Safety license expires on " + cl.DateExpires.ToShortDateString();
                    }
                    else if (cl.HasMaxUniqueUsageDays)
                    {
                        sExpires = sExpires + "Safety license expires in " + cl.RemainingUniqueUsageDays + " more " + DMUtil.MakePlural(cl.RemainingUniqueUsageDays, "day", "days") + " of use";
                    }
                }
            }
            else
            {
                sLicensedTo = cl.GetUserDataFieldValue("Company", "#");
                if (sLicensedTo == null || sLicensedTo == "")
                {
                    sLicensedTo = "";
                }
                else
                {
                    sLicensedTo = "\nLicensed to " + sLicensedTo;
                }

                sLicenseCount = cl.GetUserDataFieldValue("Licenses", "#");
                // A missing, empty or "0" count is left out.
                if (sLicenseCount == null || sLicenseCount == "0" || sLicenseCount == "")
                {
                    sLicenseCount = "";
                }
                else
                {
                    // atoi turns the count text into a number so the right singular or plural form
                    // is chosen.
                    sLicenseCount = "\n" + sLicenseCount + DMUtil.MakePlural(DMUtil.atoi(sLicenseCount), " License", " Licenses");
                }

                sExpires = "";
                if (cl.HasDateExpires)
                {
                    if (cl.IsFeaturePresentEx(1))
                    {
                        if (cl.DateExpires < DateTime.Now)
                        {
                            sExpires = "\nPermanent license\nSupport and upgrades expired on " + cl.DateExpires.ToShortDateString();
                        }
                        else
                        {
                            sExpires = "\nPermanent license\nSupport and upgrades expire on " + cl.DateExpires.ToShortDateString();
                        }
                    }
                    else
                    {
                        sExpires = "\nLicense expires on " + cl.DateExpires.ToShortDateString();
                    }
                }
                else if (cl.HasMaxUniqueUsageDays)
                {
                    if (cl.RemainingUniqueUsageDays == 0)
                    {
                        sExpires = "\nLicense has expired";
                    }
                    else
                    {
                        sExpires = "\nLicense expires after " + cl.RemainingUniqueUsageDays + " more " + DMUtil.MakePlural(cl.RemainingUniqueUsageDays, "day", "days") + " of use";
                    }
                }
                else if (cl.HasMaxUsageDays)
                {
                    if (cl.RemainingUsageDays == 0)
                    {
                        sExpires = "\nLicense has expired";
                    }
                    else
                    {
                        sExpires = "\nLicense expires on " + DateTime.UtcNow.AddDays(cl.RemainingUsageDays).ToShortDateString();
                    }
                }
            }

            return sLicensedTo  + sLicenseCount + sExpires;
        }

        /// <summary>
        /// Company name from pp, or an empty string when pp doesn't load.
        /// </summary>
        public static string NameString(string sProgramName)
        {
            Load(sProgramName);

            if (pp.Load())
            {
                return pp.Customer.CompanyName;
            }
            
            return "";
        }

        /// <summary>
        /// True for a permanent CryptoLicense whose status is FeatureNotPresent. Unlike Check, it
        /// does not compare against a release date.
        /// </summary>
        public static bool Expired(string sProgramName)
        {
            CreateLicense(sProgramName);
            if (cl.Load() &&
                cl.Status == LogicNP.CryptoLicensing.LicenseStatus.FeatureNotPresent &&
                    cl.IsFeaturePresentEx(1))
            {
                return true;
            }

            return false;
        }
        
        /// <summary>
        /// Validates pp with the argument true when the file loads. Otherwise it writes a note to
        /// the active drawing's command line.
        /// </summary>
        public static void PrintValidation(String sProgramName)
        {
            CreateLicense(sProgramName);
            if (pp != null)
            {
                if (pp.Load() == true)
                {
                    pp.Validate(true);
                    return;
                }
            }

            Autodesk.AutoCAD.ApplicationServices.Application.DocumentManager.MdiActiveDocument.Editor.WriteMessage("\nProtection Plus license not in use.");
        }

		#endregion //<- End Main Functions

	}
}
