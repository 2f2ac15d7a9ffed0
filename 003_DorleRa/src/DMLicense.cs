// DorleRa licensing routines

using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Windows;

using LogicNP.CryptoLicensing;

using System;
using System.Collections.Generic;
using System.IO;
using System.Web;
using System.Web.Services;
using System.Windows.Forms;

using com.softwarekey.Client.Licensing.Network;
using com.softwarekey.Client.WebService.XmlLicenseFileService;
using Licensing = com.softwarekey.Client.Licensing;
using XmlLicenseFileService = com.softwarekey.Client.WebService.XmlLicenseFileService;
using XmlNetworkFloatingService = com.softwarekey.Client.WebService.XmlNetworkFloatingService;


namespace DorleRa
{
	/// <summary>
	/// Holds the add-in's license state in static fields shared by every call: a CryptoLicense
	/// object (cl), a ProtectionPLUSLicense object (pp) and an optional floating network session.
	/// Check is the main entry point. It tries a permanent CryptoLicense first, then the
	/// ProtectionPLUS license with online refresh and floating sessions. When those fail it falls
	/// back to a safety CryptoLicense, and as a last resort it uses dialogs and recursive rechecks.
	/// </summary>
	[System.Reflection.Obfuscation(Exclude = false, Feature = "all", ApplyToMembers = true)]
	class DMLicense
	{
		/// <summary>
		/// Created lazily by CreateLicense. Members that do not call CreateLicense themselves
		/// (SetFallbackLicense, UseFallbackLicense, Remove, CreateExpiredLicense,
		/// GetExpirationText) dereference it directly, so they only work after some caller has
		/// created it.
		/// </summary>
		internal static LogicNP.CryptoLicensing.CryptoLicense cl = null;
		/// <summary>
		/// Created lazily by CreateLicense and replaced by btnActivate_Click and
		/// CreateExpiredLicense. Remove sets it to null, and only CreateLicense builds it again, so
		/// after Remove the next use must go through Check, Load, Activate or another member that
		/// calls CreateLicense.
		/// </summary>
		internal static ProtectionPLUSLicense pp = null;

		/// <summary>
		/// Non-null only while a floating session is open or has been rebuilt from the certificate
		/// file at pp.sAppDataFloatingLicense. CloseNetworkSession always clears and nulls it, and
		/// the failure branches in Check null it so that a fresh session is opened.
		/// </summary>
		internal static Licensing.Network.NetworkSession session = null;
		/// <summary>
		/// Together with NetworkSessionFails, lets ValidateNetworkSession tolerate short outages.
		/// After one successful validation, the next four failures still report success and the
		/// fifth resets both fields and reports failure.
		/// </summary>
		internal static bool NetworkSessionValidated = false;
		internal static int NetworkSessionFails = 0;

		/// <summary>
		/// Set by UseFallbackLicense when it accepts an OK safety CryptoLicense. AboutString reads
		/// it together with sSafetyLicenseReason to explain why the safety license is active.
		/// </summary>
		internal static bool bUsingSafety = false;
		internal static string sSafetyLicenseReason = "";		// the explanation of why the safety license was used

		private static bool bLicensed = false;			// was a valid license found/installed? don't save this variable to registry
		private static bool bFloating = false;			// is this license floating?

		/// <summary>
		/// Private and assigned nowhere in this class, so Check's immediate false return depends
		/// only on this initial value.
		/// </summary>
		private static bool bCheckReturnFalse = false;	// do not always return false

		/// <summary>
		/// Stamped when Check accepts a floating license even though the server reported no
		/// licenses remaining. Check's fast path then skips polling for 300 seconds after this
		/// time. It starts at class load, so that window also covers the first five minutes after
		/// load.
		/// </summary>
		private static DateTime dtRecheckFloating = DateTime.UtcNow;
		public static bool IsDemo = false;

		/// <summary>
		/// Measured in days since pp.SignatureDate. Example: a signature 10 days old is above 7, so
		/// Check tries an online refresh. If the service object cannot be created, 10 is not above
		/// 14, so only a warning appears with (int)(14 - 10) = 4 days left. At 15 days Check
		/// switches to the safety license instead.
		/// </summary>
		private static int iRefreshFrequency = 7;			// refresh the license if license this old
		private static int iRefreshRequired = 14;			// require that the license be refreshed if it is this this old
		/// <summary>
		/// The grace periods are compared with whole days past the end date. Example: 3 days past
		/// gives 3 &lt; 5, so the license is cached as valid. 10 days past still returns true after
		/// the dialog but leaves bLicensed false, so every later call repeats the check. 20 days
		/// past is not below 15, so Check enters demo mode.
		/// </summary>
		private static int iExpirationShortGracePeriod = 5;	// number of days license is valid after license expiration
		private static int iExpirationLongGracePeriod = 15;	// number of days license is valid after license expiration

		//
		//	Check a DM license. Return true if a valid license is in use.
		//
		public static bool Check(bool bDoDialog, string sProgramName, DateTime dtReleaseDate)
		{
			// Convenience overload for callers that do not need the error code and simply discard
			// it.
			string sError;
			return Check(bDoDialog, sProgramName, dtReleaseDate, out sError);
		}
		/// <summary>
		/// Returns true when a usable license is found. On false, sError is "DEMO", "QUIT" or
		/// "30DAYEXPIRED", or it carries diagnostic text. bDoDialog marks a startup check, which
		/// bypasses the cached fast path and may show LicenseForm. After the user activates a new
		/// ID the method calls itself again, so a successful activation is re-evaluated from the
		/// top.
		/// </summary>
		public static bool Check(bool bDoDialog, string sProgramName, DateTime dtReleaseDate, out string sError)
		{
			sError = "";
			// Kill switch checked before any state is touched, so no license object is created or
			// loaded when it is set.
			if (bCheckReturnFalse)
				return false;

			// if this has been successfully checked before and this isn't the startup check, return true
			// on startup check, load the existing license and see if it is still valid, continue with license loading simulation
			if (bLicensed && !bDoDialog)
			{
				// A cached non-floating result is trusted for the whole session, so later checks
				// cost nothing once bLicensed is set.
				if (!bFloating)
					return true;

				// if floating license, check if we have a recent check or have done one within the past 5 minutes
				if (session != null)
				{
					// A floating session that was polled in the last 300 seconds is accepted
					// without contacting the server. This keeps frequent checks from polling on
					// every call.
					if (session.Certificate != null)
						if (DateTime.UtcNow.Subtract(session.Certificate.LastPollDate).TotalSeconds < 60 * 5)
							return true;

					// Also skips the poll within five minutes of dtRecheckFloating, which is the
					// window used when the server reported no free licenses but work was allowed
					// to continue.
					if (DateTime.UtcNow.Subtract(dtRecheckFloating).TotalSeconds < 60 * 5)
						return true;

					// A stale session gets one poll and one validation. If either fails, the
					// session is closed on the server and the method falls through to the full
					// load below instead of returning false.
					WebServiceHelper wsh = new WebServiceHelper();
					XmlNetworkFloatingService.XmlNetworkFloatingService xnfs = wsh.CreateXmlNetworkFloatingServiceObject();
					if (session.PollSession(xnfs))
						if (ValidateNetworkSession(sProgramName))
							return true;
					CloseNetworkSession(sProgramName, false);
				}
			}

			// Makes sure cl and pp exist before either is loaded. Later code assumes both are
			// non-null.
			CreateLicense(sProgramName);

			bool bCLValid = false;
			bool bPPValid = false;
			bool bExpired = false;
			// Demo state is cleared on every full check and set again only on the paths that enter
			// demo mode through LogDemo.
			IsDemo = false;
			DMAnalytics.SetDemoProperty(false);

			// An Expired CryptoLicense that carries feature 1 is treated as permanent: it covers
			// any build released before its expiry date. Example: an expiry date after
			// dtReleaseDate is accepted at once and cached. An expiry before the release only sets
			// bExpired, and the ProtectionPLUS license is tried next.
			if (cl.Load() && cl.Status == LicenseStatus.Expired && cl.IsFeaturePresentEx(1))
			{
				DMUtil.RegPut("LicenseIdCrypto", cl.LicenseCode);
				if (cl.DateExpires > dtReleaseDate)
				{
					bLicensed = true;
					return true;
				}
				else
				{
					bExpired = true;
				}
			}

			// Try to load the PP license
			if (pp.Load())
			{
				// The license ID is stored in the registry before any validation, so it is
				// recorded even when the license later proves invalid.
				DMUtil.RegPut("LicenseIdPP", pp.LicenseID.ToString());
				bPPValid = true;

				// does the license need to be refreshed?
				double iDays = DateTime.UtcNow.Subtract(pp.SignatureDate).TotalDays;

				bool bValidated = true;
				// A refresh is attempted when the signature is older than iRefreshFrequency days,
				// or when the effective end date has passed (in case the server has since renewed
				// it).
				if (iDays > iRefreshFrequency || DateTime.Today > pp.EffectiveEndDate)
				{
					WebServiceHelper wsh = new WebServiceHelper();
					XmlLicenseFileService.XmlLicenseFileService xls = wsh.CreateXmlLicenseFileServiceObject();

					bValidated = false;
					// A null service object means the refresh could not even be attempted. That
					// case is handled by the iRefreshRequired branches further down, which depend
					// on how old the signature is.
					if (xls != null)
					{
						string sBuffer = "";
						// RefreshLicense fills sBuffer with the new license content. A failed Save
						// only warns, because the refreshed license is already in memory and
						// validation continues with it.
						if (pp.RefreshLicense(xls, ref sBuffer))
						{
							bValidated = true;
							if (!pp.Save(sBuffer))
							{
								DMUtil.EmailDiagnosticTaskDialog(sProgramName, "Error Saving License File", "Error saving license file.\n\nThe software will continue to work, but this error could cause problems in the future." + pp.GetError(), "Error Saving PP License File", "There was an error saving my PP license file." + pp.GetError());
							}
						
							// was the license renewed?
							if (DateTime.Today > pp.EffectiveEndDate)
							{
								if (!pp.Load())
								{
									bValidated = false;
									// A load that fails with an error falls back to the safety
									// license. A load that fails without any error is treated as
									// if there were no ProtectionPLUS license at all, the same as
									// the branch at the end of the outer if.
									if (pp.LastError != null)
									{
										bPPValid = true;
										bCLValid = UseFallbackLicense(sProgramName, dtReleaseDate, "Error loading license." + pp.GetError(), "Loading Error" + pp.GetError());
									}
									else
									{
										bPPValid = false;
										if (!cl.Load())
										{
											// With no license code stored at all, the user is put
											// into demo mode instead of being shown the activation
											// dialog.
											if (cl.LicenseCode == null)
											{
												sError = "DEMO";
												IsDemo = true;
												LogDemo();
												return false;
											}
											bDoDialog = true;
										}
									}
								}
							}
						}
						else
						{
							// A failed refresh goes straight to the safety license and suppresses
							// the activation dialog, so a server problem does not force the user
							// to re-enter their license.
							bCLValid = UseFallbackLicense(sProgramName, dtReleaseDate, "Error refreshing your license." + pp.GetError(), "Refresh Error" + pp.GetError());
							bDoDialog = false;
						}
					}
					else if (iDays > iRefreshRequired)
					{
						// Reached only when the service object could not be created. With a
						// signature older than iRefreshRequired days, the local license is no
						// longer trusted on its own.
						bCLValid = UseFallbackLicense(sProgramName, dtReleaseDate, "Error connecting to license server." + pp.GetError(), "Connection Error" + pp.GetError());
						bDoDialog = false;
					}
					else
					{
						// Truncates the remaining grace days. Example: iDays of 9.6 gives (int)(14
						// - 9.6) = 4 days in the warning.
						int iLocalDaysLeft = (int)(iRefreshRequired - iDays);
						DMUtil.EmailDiagnosticTaskDialog(sProgramName, "Error Connecting to License Server", "If this error is not resolved in the next " + iLocalDaysLeft + " days, the software will stop working." + pp.GetError(), "Error Connecting to License Server", "There was an error connecting to the license server." + pp.GetError());
						// Within the required refresh window the existing local license is still
						// used, so validation goes ahead despite the connection error.
						bValidated = true;
						bDoDialog = false;
					}
				}

				if (bValidated)
				{
					if (pp.Validate(false))
					{
						// A floating license needs a server-side session on top of a locally valid
						// license. Only after that session is open, polled and validated is the
						// license accepted.
						if (pp.IsFloating())
						{
							WebServiceHelper wsh = new WebServiceHelper();
							XmlNetworkFloatingService.XmlNetworkFloatingService xnfs = wsh.CreateXmlNetworkFloatingServiceObject();
							string sLocalError = "";

							// A certificate file left by an earlier run is reused to resume that
							// session. If the poll fails with the invalid-session error, the code
							// waits five seconds and polls once more. Any other failure records
							// the error in sLocalError and drops the session, so the block below
							// opens a new one.
							if (File.Exists(pp.sAppDataFloatingLicense))
							{
								NetworkSessionCertificate nsc = new NetworkSessionCertificate(ProtectionPLUSLicense.key, pp.sAppDataFloatingLicense, true, true);
								List<Licensing.SystemIdentifierAlgorithm> lsia = new List<Licensing.SystemIdentifierAlgorithm>(new Licensing.SystemIdentifierAlgorithm[] { new Licensing.NicIdentifierAlgorithm(), new Licensing.ComputerNameIdentifierAlgorithm(), new Licensing.HardDiskVolumeSerialIdentifierAlgorithm() });

								session = new NetworkSession(ProtectionPLUSLicense.key, true, true, lsia, pp.sAppDataFloatingLicense, true);
								if (!session.PollSession(xnfs))
								{
									if (session.LastError.ErrorNumber == 9102 && session.LastError.ExtendedErrorNumber == 5000)	// 9102 5000  invalid session id
									{
										System.Threading.Thread.Sleep(5000);
										if (!session.PollSession(xnfs))
										{
											sLocalError = pp.GetError(session.LastError);
											session = null;
										}
									}
									else
									{
										sLocalError = pp.GetError(session.LastError);
										session = null;
									}
								}
							}
							else
							{
								// Without a certificate file there is nothing to resume, so any
								// in-memory session is closed first and a fresh one is opened
								// below.
								CloseNetworkSession(sProgramName, false);
							}

							// (re)activate a floating license
							bool bRetry = true;
							if (session == null)
							{
								List<Licensing.SystemIdentifierAlgorithm> lsia2 = new List<Licensing.SystemIdentifierAlgorithm>(new Licensing.SystemIdentifierAlgorithm[] { new Licensing.NicIdentifierAlgorithm(), new Licensing.ComputerNameIdentifierAlgorithm(), new Licensing.HardDiskVolumeSerialIdentifierAlgorithm() });
								session = new NetworkSession(ProtectionPLUSLicense.key, true, true, lsia2, pp.sAppDataFloatingLicense, false);
								// The installation name sent to the server is "user name, machine
								// name", which identifies this seat in the server's session list.
								if (!session.OpenSession(pp.LicenseID, pp.ActivationPassword, System.Environment.UserName + ", " + System.Environment.MachineName, xnfs))
								{
									bRetry = false;
									if (session.LastError.ErrorNumber == 9102 && session.LastError.ExtendedErrorNumber == 5000)	// 9102 5000  invalid session id
									{
										System.Threading.Thread.Sleep(5000);
										bRetry = session.OpenSession(pp.LicenseID, pp.ActivationPassword, System.Environment.UserName + ", " + System.Environment.MachineName, xnfs);
									}
								}
							}

							bool bPollSuccess = false;
							bool bValidateSuccess = false;
							string sValidationErrorDetails = "";
							// An open session still has to pass a poll and a validation. The poll
							// gets the same single five-second retry on the invalid-session error.
							if (session != null && bRetry)
							{
								bPollSuccess = session.PollSession(xnfs);	// set session words after a fresh activation
								if (bPollSuccess)
								{
									bValidateSuccess = ValidateNetworkSession(sProgramName, out sValidationErrorDetails);
								}
								else
								{
									if (session.LastError.ErrorNumber == 9102 && session.LastError.ExtendedErrorNumber == 5000)	// 9102 5000  invalid session id
									{
										System.Threading.Thread.Sleep(5000);
										bPollSuccess = session.PollSession(xnfs);	// set session words after a fresh activation
										if (bPollSuccess)
										{
											bValidateSuccess = ValidateNetworkSession(sProgramName, out sValidationErrorDetails);
										}
									}
								}
							}

							// All four conditions must hold before the certificate is saved. Any
							// failure falls into the classification below, which reads
							// session.LastError.
							if (session != null && bRetry && bPollSuccess && bValidateSuccess)
							{
								pp.SaveCertificate(session);		// do this when we successfully activate the floating license

								// Installs the safety CryptoLicense alongside the floating
								// license, so a later server outage can fall back to it through
								// UseFallbackLicense.
								SetFallbackLicense(sProgramName);
								bFloating = true;
								bCLValid = true;
								bPPValid = true;
							}
							else
							{
								// A null session here means the certificate session was dropped
								// and nothing replaced it, so the only option left is the safety
								// license.
								if (session == null)
								{
									bFloating = false;
									bCLValid = UseFallbackLicense(sProgramName, dtReleaseDate, "Error getting floating license session.", "Floating License Session Error");
									bDoDialog = false;
								}
								else if (session.LastError.ErrorNumber == 9102 && session.LastError.ExtendedErrorNumber == 5019)	// 9102 5019 This license has already expired.  session no longer valid
								{
									// bExpired is true when an older permanent CryptoLicense
									// exists. In that case the expired-permanent message is shown
									// instead of the subscription grace dialog.
									if (!bExpired)
									{
										// ts.Days counts whole days past the end date. Inside the
										// long grace period a fourth choice, "Ignore and continue
										// working", is added, and the last argument to
										// DoTaskDialog changes from 3 to 4 with it. Beyond that
										// period the user goes straight to demo mode.
										TimeSpan ts = DateTime.Today - pp.EffectiveEndDate;
										string radBody = "";
										int ciDefault = 3;

										if (ts.Days < iExpirationLongGracePeriod)		// 15 days
										{
											radBody = "Ignore and continue working";
											ciDefault = 4;
										}
										else
										{
											sError = "DEMO";
											IsDemo = true;
											LogDemo();
											return false;
										}

										// The returned value is compared against the choices in
										// the order they are passed: 1 enters a new ID, 2 opens
										// the purchase page and 3 emails for help. Any other
										// value, including the added fourth choice, just
										// continues.
										int i = DMUtil.DoTaskDialog(sProgramName, "Your license expired on " + pp.EffectiveEndDate.ToShortDateString(), "You can renew your license on our website or by calling us.\n\nIf you are seeing this message in error, use the \"Enter license ID\" button and enter your license information again. This solution will often fix the problem.\n\nIf that does not work, press the \"Ask for help\" button for assistance with this error.\n\nLicense ID: " + pp.LicenseID + " (Error 1)\n\nPhone number: 866-555-0100 x1", "Enter new license ID", "Visit the purchasing page on our website", "Ask for help", radBody, ciDefault);

										// enter new license ID after expiration
										if (i == 1)
										{
											// After activation the whole check is repeated with
											// the same bDoDialog, so a newly entered license
											// replaces the expired one in the result.
											Activate(sProgramName);
											return Check(bDoDialog, sProgramName, dtReleaseDate, out sError);
										}
										else if (i == 2)
										{
											BrowseToBuyNowPage(sProgramName);
										}
										else if (i == 3)
										{
											DMUtil.EmailTaskDialog("License has expired.", "", "Expired " + sProgramName + " License", "My " + sProgramName + " license has expired. Can you please help me renew it?\n\nLicense ID: " + pp.LicenseID + "\n\nExpiration Error Code 1\nExpiration Date: " + pp.EffectiveEndDate.ToString("d") + pp.GetError());
										}
										
										// Both outcomes return true. Within the short grace period
										// the result is also cached in bLicensed, so later
										// non-startup checks return early. Past it, the dialog is
										// shown again on every check.
										if(ts.Days < iExpirationShortGracePeriod)
										{
											bLicensed = true;
											return true;
										}
										return true;
									}
									else
									{
										return ExpiredPermanentLicenseMessage(bDoDialog, sProgramName, dtReleaseDate, "Check 1", out sError);
									}
								}
								else if (session.LastError.ErrorNumber == 9102 && session.LastError.ExtendedErrorNumber == 5028)	// 9102 5028 Unable to allocate license.  no licenses remaining
								{
									// A non-empty sLocalError means resuming the saved certificate
									// had already failed. The user is asked what to do only in
									// that case. Otherwise the server count is suspected to be
									// wrong, a diagnostic is sent, and work continues.
									if(sLocalError != "")
									{
										int i = DMUtil.DoTaskDialog(sProgramName, "No Floating Licenses Remaining", "All your floating licenses are in use.", "Use the software anyway. A note will be made that you need more licenses.", "Do not use the software.", 2);

										// if no floating licenses are left, the user may use the software anyway
										if (i == 1)
										{
											// Opening is tried once more, and whether or not it
											// succeeds the license is treated as floating and
											// valid. Setting dtRecheckFloating keeps Check's fast
											// path from polling again for five minutes.
											if (session.OpenSession(pp.LicenseID, pp.ActivationPassword, System.Environment.UserName + ", " + System.Environment.MachineName, xnfs))
											{
												ValidateNetworkSession(sProgramName);
											}
											bFloating = true;
											bCLValid = true;
											bDoDialog = false;
											dtRecheckFloating = DateTime.UtcNow;
										}
										if (i == 2)
										{
											bCLValid = false;
											bDoDialog = false;
											// "QUIT" tells the caller the user declined to run
											// without a free floating license.
											sError = "QUIT";
											return false;
										}
									}
									else
									{
										DMUtil.EmailDiagnosticTaskDialog(sProgramName, "No Floating Licenses Remaining", "The server is reporting that all your floating licenses are in use, though it appears it might be confused about that.", "No Floating Licenses Remaining", "The server reported that all floating licenses are in use.\n\nPollSession failed when reading in existing certificate file.\n\nIt is possible the PollSession error is causing the license count to be reported incorrectly.\n\nLoad certificate error:" + sLocalError);

										if (session.OpenSession(pp.LicenseID, pp.ActivationPassword, System.Environment.UserName + ", " + System.Environment.MachineName, xnfs))
										{
											ValidateNetworkSession(sProgramName);
										}
										bFloating = true;
										bCLValid = true;
										bDoDialog = false;
										dtRecheckFloating = DateTime.UtcNow;
									}
								}
								else if (session.LastError.ErrorNumber == 9101 && session.LastError.ToString().Contains("licensing.vendor.example"))	// 9101 An error has occurred while attempting to connect to the license server.
								{
									string sErrorDetails = pp.GetError(session.LastError);
									CloseNetworkSession(sProgramName, false);
									bFloating = false;
									bCLValid = UseFallbackLicense(sProgramName, dtReleaseDate, "Error connecting to floating license server.", "Remote Connection Error" + sErrorDetails);
									session = null;
									bDoDialog = false;
								}
								else // invalid session id
								{
									string sOpenStatus = "\n\nOpened: ";
									string sPollStatus = "\nPolled: ";
									string sValidateStatus = "\nValidated: ";
									if(bRetry)
										sOpenStatus += "Success";
									else
										sOpenStatus += "Failed";
									if (bPollSuccess)
										sPollStatus += "Success";
									else
										sPollStatus += "Failed";
									if (bValidateSuccess)
										sValidateStatus += "Success";
									else
										sValidateStatus += "Failed";
									
									sError = "";
									string sLocalError2 = "";
									if (session != null && session.LastError != null)
									{
										sError = pp.GetError(session.LastError);
										// The encryption key ID is added to the diagnostic only
										// for the invalid-session extended error.
										if (session.LastError.ExtendedErrorNumber == 5000 && pp != null)
										{
											sLocalError2 += "\n\nEncryption Key ID: " + pp.EncryptionKeyID;
										}
									}
									
									CloseNetworkSession(sProgramName, false);
									bFloating = false;

									// if validation failed, show error
									if (!bValidateSuccess)
									{
										if(sError != "")
											sError = "\n\nValidation Error:\n" + sValidationErrorDetails + sError;
										else
											sError = "\n\nValidation Error:\n" + sValidationErrorDetails;
									}

									bCLValid = UseFallbackLicense(sProgramName, dtReleaseDate, "Error opening floating license session.", "Opening Floating License Session Error" + sError + sLocalError2 + sOpenStatus + sPollStatus + sValidateStatus);
									bDoDialog = false;
								}
							}
						}
						else
						{
							// A validated non-floating license needs no server session. The safety
							// license is still installed so that later refresh failures have
							// something to fall back on.
							SetFallbackLicense(sProgramName);
							bFloating = false;
							bCLValid = true;
							bPPValid = true;
						}
					}
					else
					{
						// A failed validation with an older permanent CryptoLicense present goes
						// to the expired-permanent message before the specific error numbers below
						// are examined.
						if (bExpired)
							return ExpiredPermanentLicenseMessage(bDoDialog, sProgramName, dtReleaseDate, "Check 2", out sError);
						else if (pp.LastError.ErrorNumber == 9203)
						{
							TimeSpan ts = DateTime.Today - pp.EffectiveEndDate;
							string radBody = "";
							int ciDefault = 3;

							if (ts.Days < iExpirationLongGracePeriod)		// 15 days
							{
								radBody = "Ignore and continue working";
								ciDefault = 4;
							}
							else
							{
								sError = "DEMO";
								IsDemo = true;
								LogDemo();
								return false;
							}

							int i = DMUtil.DoTaskDialog(sProgramName, "Your license expired on " + pp.EffectiveEndDate.ToShortDateString(), "You can renew your license on our website or by calling us.\n\nIf you are seeing this message in error, use the \"Enter license ID\" button and enter your license information again. This solution will often fix the problem.\n\nIf that does not work, press the \"Ask for help\" button for assistance with this error.\n\nLicense ID: " + pp.LicenseID + " (Error 2)\n\nPhone number: 866-555-0100 x1", "Enter new license ID", "Visit the purchasing page on our website", "Ask for help", radBody, ciDefault);

							// enter new license ID after expiration
							if (i == 1)
							{
								Activate(sProgramName);
								return Check(bDoDialog, sProgramName, dtReleaseDate, out sError);
							}
							else if (i == 2)
							{
								BrowseToBuyNowPage(sProgramName);
							}
							else if (i == 3)
							{
								DMUtil.EmailTaskDialog("License has expired.", "", "Expired " + sProgramName + " License", "My " + sProgramName + " license has expired. Can you please help me renew it?\n\nLicense ID: " + pp.LicenseID + "\n\nExpiration Error Code 2\nExpiration Date: " + pp.EffectiveEndDate.ToString("d") + pp.GetError());
							}
							if (ts.Days < iExpirationShortGracePeriod)
							{
								bLicensed = true;
								return true;
							}
							return true;
						}
						else if (pp.LastError.ErrorNumber == 9400)
						{
							int i = DMUtil.DoTaskDialog(sProgramName, "License Error", "Your system configuration has changed. You need to license this computer again.\n\nDo you have your license ID and password handy?\n\nIf yes, press the \"Enter license ID\" button to enter your license information.\n\nIf no, press the \"Ask for help\" button to request that we send them to you.", "Enter license ID", "Ask for help", "Ignore and continue working", 3);

							// enter new license ID
							if (i == 1)
							{
								Activate(sProgramName);
								return Check(bDoDialog, sProgramName, dtReleaseDate, out sError);
							}
							// ask for license info if user responds affirmatively
							else if (i == 2)
							{
								DMUtil.EmailTaskDialog(sProgramName, "System Configuration has Changed", "", "System Configuration has Changed", "My system configuration has changed. I need my license ID and password sent to me.\n\nLicense ID: " + pp.LicenseID + pp.GetError());
								bDoDialog = false;
							}
							// don't ask for license info if user does not respond, instead work in demo mode and go through the startup code a little more because dialog boxes aren't allowed on startup
							else
							{
								bCLValid = UseFallbackLicense(sProgramName, dtReleaseDate, "Error validating license." + pp.GetError(), "Validation Error" + pp.GetError());
								bDoDialog = false;
							}
						}
						else
						{
							bCLValid = UseFallbackLicense(sProgramName, dtReleaseDate, "Error validating license." + pp.GetError(), "Validation Error" + pp.GetError());
							bDoDialog = false;
						}
					}
				}
			}
			else if (pp.LastError != null)
			{
				bPPValid = true;
				bCLValid = UseFallbackLicense(sProgramName, dtReleaseDate, "Error loading license." + pp.GetError(), "Loading Error" + pp.GetError());
			}
			else
			{
				// With no ProtectionPLUS license at all, the CryptoLicense alone decides. A
				// CryptoLicense that fails to load but has a code forces the activation dialog,
				// and one with no code at all means demo mode.
				bPPValid = false;
				if (!cl.Load())
				{
					if (cl.LicenseCode == null)
					{
						sError = "DEMO";
						IsDemo = true;
						LogDemo();
						return false;
					}
					bDoDialog = true;
				}
			}

			// if the license needs to be activated or has an error, display the error
			if (bDoDialog)
			{
				LicenseForm licenseForm = new LicenseForm(sProgramName, dtReleaseDate);
				System.Windows.Forms.DialogResult result = Autodesk.AutoCAD.ApplicationServices.Application.ShowModalDialog(licenseForm);
				licenseForm.Dispose();

				if(result == System.Windows.Forms.DialogResult.Cancel)
				{
					sError = "QUIT";
					return false;
				}

				return Check(false, sProgramName, dtReleaseDate, out sError);
			}
			else if (bPPValid)
			{
				bLicensed = bCLValid;
				return bCLValid;
			}
			else if (cl.Status == LicenseStatus.OK)
			{
				DMUtil.RegPut("LicenseIdCrypto", cl.LicenseCode);
				bLicensed = true;
				return true;
			}
			else if (cl.Status == LicenseStatus.ExpiredDemo)
			{
				// Every program name except this one uses the shared trial-expired dialog. This
				// one shows its own dialog and returns a distinct error code.
				if (sProgramName != "Photometrics")
				{
					// TaskDialog_ExpiredDemo may activate a new license and call Check again
					return TaskDialog_ExpiredDemo(sProgramName, dtReleaseDate);
				}
				else
				{
					int i = DMUtil.DoTaskDialog(sProgramName, "Your 30 day license has expired.", "You can renew your license on our website or by calling us.\n\nIf you are seeing this message in error, contact us and we will help you get the correct license installed.\n\nPhone number: 866-555-0100 x1", "Enter new license ID", "Visit the purchasing page on our website", "Ask for help", "Ignore and work in evaluation mode", 4);

					if (i == 1)
					{
						Activate(sProgramName);
						return Check(bDoDialog, sProgramName, dtReleaseDate, out sError);
					}
					else if (i == 2)
					{
						DMUtil.Browse("https://www.lighting-vendor.example/buy-now/");
					}
					else if (i == 3)
					{
						DMUtil.EmailTaskDialog(sProgramName, "License has expired.", "", "Expired 30-day " + sProgramName + " License", "My " + sProgramName + " license has expired. Can you please help me renew it?");
					}
					// "30DAYEXPIRED" lets the caller tell an expired evaluation apart from demo
					// mode or a user who chose to quit.
					sError = "30DAYEXPIRED";
					return false;
				}
			}
			else if (cl.Status == LicenseStatus.Expired)
			{
				// Same grace logic as the ProtectionPLUS expiry branches, but measured from
				// cl.DateExpires. bExpired means the license is permanent but older than this
				// release, which is handled by ExpiredPermanentLicenseMessage instead.
				if (!bExpired)
				{
					TimeSpan ts = DateTime.Today - cl.DateExpires;
					string radBody = "";
					int ciDefault = 3;
					if (ts.Days < iExpirationLongGracePeriod)		// 15 days
					{
						radBody = "Ignore and continue working";
						ciDefault = 4;
					}
					else
					{
						sError = "DEMO";
						IsDemo = true;
						LogDemo();
						return false;
					}

					string sPPExpirationText = "";
					// The year check leaves out dates that were never set (DateTime.MinValue has
					// year 1), so only real expiry dates appear in the dialog.
					if (pp.LicenseID != 0)
						sPPExpirationText = "\n\nPP License ID: " + pp.LicenseID;
					if (pp.EffectiveEndDate.Year > 2000)
						sPPExpirationText += " (" + pp.EffectiveEndDate.ToString("d") + ")";
					string sCLText = "";
					if (cl.DateExpires.Year > 2000)
						sCLText = " (" + cl.DateExpires.ToString("d") + ")";

					int i = DMUtil.DoTaskDialog(sProgramName, "Your license expired on " + cl.DateExpires.ToShortDateString(), "You can renew your license on our website or by calling us.\n\nIf you are seeing this message in error, contact us and we will help you get the correct license installed." + sPPExpirationText + "\n\nCL License ID: " + cl.LicenseCode + sCLText + "\n\nPhone number: 866-555-0100 x1", "Enter new license ID", "Visit the purchasing page on our website", "Ask for help", radBody, ciDefault);

					if (i == 1)
					{
						Activate(sProgramName);
						return Check(bDoDialog, sProgramName, dtReleaseDate, out sError);
					}
					else if (i == 2)
					{
						BrowseToBuyNowPage(sProgramName);
					}
					else if (i == 3)
					{
						DMUtil.EmailTaskDialog("License has expired.", "", "Expired " + sProgramName + " License", "My " + sProgramName + " license has expired. Can you please help me renew it?\n\nPP License ID: " + pp.LicenseID + "\nPP Expiration Date: " + pp.EffectiveEndDate.ToString("d") + "\n\nCL License ID: " + cl.LicenseCode + "\nCL Expiration Date: " + cl.DateExpires.ToString("d"));
					}

					if (ts.Days < iExpirationShortGracePeriod)
					{
						bLicensed = true;
						return true;
					}
					return true;
				}
				else
				{
					return ExpiredPermanentLicenseMessage(bDoDialog, sProgramName, dtReleaseDate, "Check 3", out sError);
				}
			}
			else if (cl.Status != LicenseStatus.OK)
			{
				// Any other CryptoLicense status gets a generic message that includes the status
				// name, except Invalid, which gets its own wording.
				string sLine1 = "Your license ID needs to be updated";
				string sLine2 = "License Error: " + cl.Status.ToString();

				if (cl.Status == LicenseStatus.Invalid)
				{
					sLine1 = "Your license ID is not valid.";
					sLine2 = "";
				}

				// Choice 1 activates and rechecks. Ignoring clears the cached result and returns
				// false, so the next call runs the full check again.
				if (DMUtil.DoTaskDialog(sProgramName
					, sLine1
					, sLine2
					, "Enter new license ID"
					, "Ignore and continue working"
					, 2) == 1)
				{
					Activate(sProgramName);
					return Check(bDoDialog, sProgramName, dtReleaseDate, out sError);
				}
				else
				{
					bLicensed = false;
					return false;
				}
			}

			return false;
		}

		/// <summary>
		/// Make a note that the user has entered the 30/10 day trial.
		/// </summary>
		private static void LogDemo()
		{
			// The demo property is refreshed on every call. The "demo" registry flag persists
			// beyond the session, so the "Trial Activated" event is tracked only once for as long
			// as that value stays in the registry.
			DMAnalytics.SetDemoProperty(true);
			// Make sure Track("Trial Activated") is sent once
			if (!DMUtil.RegGetBool("demo"))
			{
				DMAnalytics.Track("Trial Activated");
				DMUtil.RegPut("demo", true);
			}
		}

		/// <summary>
		/// Message displayed when a permanent license is expired.
		/// </summary>
		/// <param name="bDoDialog"></param>
		/// <param name="sProgramName"></param>
		/// <param name="dtReleaseDate"></param>
		/// <param name="sBodyText"></param>
		/// <returns></returns>
		static bool ExpiredPermanentLicenseMessage(bool bDoDialog, string sProgramName, DateTime dtReleaseDate, string sBodyText, out string sError)
		{
			sError = "";
			int i = DMUtil.DoTaskDialog(sProgramName, "Expired Permanent License", "You are not licensed to use this version of DorleRa " + sProgramName + ".\n\nReinstall an older version of DorleRa " + sProgramName + ", or contact DorleRa Software to obtain a new license.\n\n1-866-555-0100 x2\nsupport@vendor.example", "Enter new license ID", "Visit the purchasing page on our website", "Ask for help", 3);

			if (i == 1)
			{
				Activate(sProgramName);
				return Check(bDoDialog, sProgramName, dtReleaseDate, out sError);
			}
			else if (i == 2)
			{
				BrowseToBuyNowPage(sProgramName);
			}
			else if (i == 3)
			{
				DMUtil.EmailTaskDialog(sProgramName, "Expired Permanent License", "Contact us and we can help you get this error resolved.", sProgramName + ": Expired Permanent License", "Expired permanent license.\nLicense ID: " + cl.LicenseCode + "\nLicense Expiration Date: " + cl.DateExpires.ToShortDateString() + "\nSoftware Release Date: " + dtReleaseDate.ToShortDateString() + "\n" + sBodyText);
			}
			return false;
		}

		public static void BrowseToBuyNowPage(string sProgramName)
		{
			// Program names not listed here open nothing.
			if (sProgramName == "Electrical")
				DMUtil.Browse("https://www.vendor.example/products/electrical/index.html");
			else if (sProgramName == "Electrical RT")
				DMUtil.Browse("https://www.vendor.example/revit/index.html");
			else if (sProgramName == "HVAC")
				DMUtil.Browse("https://www.vendor.example/products/hvac/index.html");
			else if (sProgramName == "Plumbing")
				DMUtil.Browse("https://www.vendor.example/products/hvac/index.html");
			else if (sProgramName == "Photometrics")
				DMUtil.Browse("http://www.lighting-vendor.example/buy-now/");
		}

		/// <summary>
		/// Remove all license information.
		/// </summary>
		public static void Remove()
		{
			// Clears the evaluation data and removes the stored CryptoLicense, then does both a
			// second time. The ProtectionPLUS license is cleared and released afterwards, and the
			// cached result is reset so the next Check does a full load.
			cl.ResetEvaluationInfo();
			cl.Remove();
			cl.ResetEvaluationInfo();
			cl.Remove();

			pp.Clear();
			pp = null;
			bLicensed = false;
		}

		/// <summary>
		/// Close an active network session.
		/// </summary>
		public static void CloseNetworkSession(string sProgramName, bool bDisplayError)
		{
			if (session == null)
			{
				Load(sProgramName);
				if (File.Exists(pp.sAppDataFloatingLicense))
				{
					NetworkSessionCertificate nsc = new NetworkSessionCertificate(ProtectionPLUSLicense.key, pp.sAppDataFloatingLicense, true, true);
					List<Licensing.SystemIdentifierAlgorithm> lsia = new List<Licensing.SystemIdentifierAlgorithm>(new Licensing.SystemIdentifierAlgorithm[] { new Licensing.NicIdentifierAlgorithm(), new Licensing.ComputerNameIdentifierAlgorithm(), new Licensing.HardDiskVolumeSerialIdentifierAlgorithm() });

					session = new NetworkSession(ProtectionPLUSLicense.key, true, true, lsia, pp.sAppDataFloatingLicense, true);
				}
			}
			if (session != null)
			{
				WebServiceHelper wsh = new WebServiceHelper();
				XmlNetworkFloatingService.XmlNetworkFloatingService xnfs = wsh.CreateXmlNetworkFloatingServiceObject();

				if (!session.CloseSession(xnfs))
				{
					// The close error is shown only when the caller asked for it and this run is
					// using a floating license.
					if (bDisplayError && bFloating)
						MessageBox.Show("Error closing session.\n\n" + session.LastError.ToString(), "DorleRa " + sProgramName);
				}
				session.ClearSession();
				session = null;
			}
		}

		/// <summary>
		/// Convenience overload that drops the error details. Check uses it where only the true or
		/// false result matters.
		/// </summary>
		static bool ValidateNetworkSession(string sProgramName)
		{
			string sError;
			return ValidateNetworkSession(sProgramName, out sError);
		}
		/// <summary>
		/// Validates the current session's certificate. After one success it hides up to four
		/// consecutive failures by returning true. Example: the first four failures raise
		/// NetworkSessionFails from 0 to 4, and the fifth resets both fields and reports the error.
		/// sError stays empty on success and on tolerated failures.
		/// </summary>
		static bool ValidateNetworkSession(string sProgramName, out string sError)
		{
			sError = "";

			Licensing.Network.NetworkSessionValidation nsv = new Licensing.Network.NetworkSessionValidation(session, null, null);

			if (nsv.Validate())
			{
				NetworkSessionValidated = true;
				NetworkSessionFails = 0;
				return true;
			}
			else
			{
				if (NetworkSessionValidated)
				{
					if (NetworkSessionFails < 4)
					{
						NetworkSessionFails++;
						return true;
					}
					else
					{
						NetworkSessionFails = 0;
						NetworkSessionValidated = false;
					}
				}

				// The error text is built only for a real failure. A failure whose LastError has
				// ErrorNumber 0 returns false with sError left empty.
				if (nsv.LastError == null)
				{
					sError = "Unknown error.";
				}
				else if (nsv.LastError.ErrorNumber != 0)
				{
					sError = "Error Code " + nsv.LastError.ErrorNumber;
					sError += "\n" + nsv.LastError.ToString();
					sError += "\nSession ID: " + session.Certificate.SessionID;
					// For date-range failures the local UTC time is written next to the
					// certificate's allocated, allocated-until and last-poll dates, so clock
					// differences can be seen in the report.
					if (nsv.LastError.ErrorNumber == 9301)		// Current date is outside of the valid time range for license certificate system date and time validations
					{
						sError += "\nCurrent System Date: " + DateTime.UtcNow.ToString();
						sError += "\nAllocated Date: " + session.Certificate.AllocatedDate.ToString();
						sError += "\nAllocated Until Date: " + session.Certificate.AllocatedUntilDate.ToString();
						sError += "\nLast Poll Date: " + session.Certificate.LastPollDate.ToString();
					}
					else if (nsv.LastError.ErrorNumber == 9203)	// license has expired
					{
						sError += "\nYour license expired on " + pp.EffectiveEndDate.ToShortDateString() + ".";
					}
					sError += "\n\nExtended Error Code " + nsv.LastError.ExtendedErrorNumber;
					// Writes up to two levels of inner exceptions and marks each missing level as
					// NULL, so support can tell a missing cause from one that was not reported.
					if(nsv.LastError.ErrorException != null)
					{
						sError += "\n\nException: " + nsv.LastError.ErrorException.Message.ToString();
						if(nsv.LastError.ErrorException.InnerException != null)
						{
							sError += "\n\nInner Exception: " + nsv.LastError.ErrorException.InnerException.Message.ToString();
							if(nsv.LastError.ErrorException.InnerException.InnerException != null)
							{
								sError += "\n\nInner Inner Exception: " + nsv.LastError.ErrorException.InnerException.InnerException.Message.ToString();
							}
							else
							{
								sError += "\n\nInner Inner Exception: NULL";
							}
						}
						else
						{
							sError += "\n\nInner Exception: NULL";
						}
					}
					else
					{
						sError += "\n\nException: NULL";
					}
				}
			}

			return false;
		}

		/// <summary>
		/// Ask user to install license then close.
		/// </summary>
		/// <returns></returns>
		public static bool TaskDialog_ExpiredDemo(string sProgramName, DateTime dtReleaseDate)
		{
			int i = DMUtil.DoTaskDialog(sProgramName, "Your 30 day trial license has expired.", "If you would like to extend it, contact us directly.\n\nWe know 30 days is often not enough time and are happy to extend your trial.\n\nPhone number: 866-555-0100 x1", "Enter new license ID", "Send an email to support@vendor.example", "Ignore and continue working", 3);

			if (i == 1)
			{
				Activate(sProgramName);
				return Check(false, sProgramName, dtReleaseDate);
			}
			else if (i == 2)
			{
				DMUtil.EmailTaskDialog("Trial license has expired.", "", "Expired DorleRa " + sProgramName + " Trial", "My trial of DorleRa " + sProgramName + " has expired. I need a little more time to evaluate the software. Can you send me an extension?\n\n<Please provide a little more information about your use here. Have you used it on any projects? Are you having any trouble with the add-in?>");
			}
			return false;
		}

		public static void SetFallbackLicense(string sProgramName)
		{
			// A loaded CryptoLicense with feature 1 is permanent and is left alone. Anything else
			// is replaced by the program's safety license code.
			cl.Load();
			if (cl.IsFeaturePresentEx(1))
				return;

			cl.Remove();

			if (sProgramName == "Electrical")
				cl.LicenseCode = "FALLBACK-LICENSE-CODE-ELECTRICAL";
			else if (sProgramName == "Electrical RT")
				cl.LicenseCode = "FALLBACK-LICENSE-CODE-ELECTRICAL-RT";	// Revit
			else if (sProgramName == "HVAC")
				cl.LicenseCode = "FALLBACK-LICENSE-CODE-HVAC";
			else if (sProgramName == "Plumbing")
				cl.LicenseCode = "FALLBACK-LICENSE-CODE-PLUMBING";
			else if (sProgramName == "Photometrics")
				cl.LicenseCode = "FALLBACK-LICENSE-CODE-PHOTOMETRICS";

			// Evaluation data is reset before saving, so the new safety license starts with a
			// fresh usage count.
			cl.ResetEvaluationInfo();
			cl.Save();
		}

		public static bool UseFallbackLicense(string sProgramName, DateTime dtReleaseDate, string sDisplayError, string sEmailError)
		{
			// Decides whether the program may run when the primary license path failed. Returns
			// true for a permanent CryptoLicense newer than the release, and true for an OK safety
			// license. Returns false for anything else, and through ExpiredPermanentLicenseMessage
			// for an older permanent license.
			cl.Load();
			if (cl.Status == LicenseStatus.Expired && cl.IsFeaturePresentEx(1))
			{
				if (cl.DateExpires > dtReleaseDate)
				{
					bLicensed = true;
					return true;
				}
				else
				{
					string sLocalError;
					return ExpiredPermanentLicenseMessage(true, sProgramName, dtReleaseDate, "UseFallbackLicense", out sLocalError);
				}
			}
			else if (cl.Status == LicenseStatus.OK)
			{
				// The reason is stored for AboutString. The caller caches the result through
				// bCLValid.
				bUsingSafety = true;
				sSafetyLicenseReason = sDisplayError;
				if (cl.HasMaxUniqueUsageDays)
				{
					// With 8 or more unique usage days left, the safety license is used silently.
					// Example: 10 days left returns true with no dialog, while 5 days left shows
					// the countdown and offers help before returning true.
					if (cl.RemainingUniqueUsageDays >= 8)
					{
						return true;
					}
					else
					{
						if (DMUtil.DoTaskDialog(sProgramName, "License Error", sDisplayError + "\n\nSafety license in use.\n\nIt will work for " + cl.RemainingUniqueUsageDays + " more " + DMUtil.MakePlural(cl.RemainingUniqueUsageDays, "day", "days") + ".\n\nPress the \"Ask for help\" button before the number of days reaches 0.", "Ask for help", "Ignore and continue working", 2) == 1)
						{
							DMUtil.EmailTaskDialog("Safety license is in use.", "", sProgramName + " License Error", "License Error", "Safety license in use.\n\nLicense ID: " + pp.LicenseID + "\n\n" + sEmailError);
						}
					}
				}
				else if (cl.HasDateExpires)
				{
					// A date-limited safety license shows its expiry on every fallback. It is
					// still accepted whatever the user chooses.
					if (DMUtil.DoTaskDialog(sProgramName, "License Error", sDisplayError + "\nSafety license in use.\n\nIt expires on " + cl.DateExpires.ToShortDateString(), "Ask for help", "Ignore and continue working", 2) == 1)
					{
						DMUtil.EmailTaskDialog("Safety license is in use.", "", sProgramName + " License Error", "License Error", "Safety license in use.\n\nLicense ID: " + pp.LicenseID + "\n\n" + sEmailError);
					}
				}
				else
				{
					// A safety license with neither limit is reported as misconfigured but still
					// accepted.
					if (DMUtil.DoTaskDialog(sProgramName, "License Error", sDisplayError + "\nYour safety license is not properly configured.\n\nPress the \"Ask for help\" button for assistance with this error.", "Ask for help", "Ignore and continue working", 2) == 1)
					{
						DMUtil.EmailTaskDialog("Safety license is not configured properly.", "", sProgramName + " License Error", "License Error", "Safety license in use.\n\nLicense ID: " + pp.LicenseID + "\n\n" + sEmailError);
					}
				}
				return true;
			}
			else
			{
				// Any status other than OK or a permanent license means the safety license itself
				// is no longer usable. This is the only path in UseFallbackLicense that refuses to
				// run without showing a choice dialog.
				DMUtil.EmailDiagnosticTaskDialog(sProgramName, "Safety License Has Expired", "Your safety license has expired.\n\nPress the \"Ask for help\" button for assistance with this error.\n\nWe are available M-F, 9am to 5pm Eastern time.\n\n1-866-555-0100 x2\nsupport@vendor.example", "Safety License Has Expired", "Expired safety license.\n\nLicense ID: " + pp.LicenseID + "\n\n" + sEmailError);
				return false;
			}
		}

		private static void CreateLicense(string sProgramName)
		{
			// Create license objects if needed
			if (cl == null)
			{
				// Each field is built once per process. The validation key is chosen by program
				// name, and the license is stored machine-wide rather than per user.
				cl = new LogicNP.CryptoLicensing.CryptoLicense();

				if (sProgramName == "Electrical")
					cl.ValidationKey = "ACAACACQvubDoW+cyQMAAQAB";
				else if (sProgramName == "Electrical RT")
					cl.ValidationKey = "ACAACACFyNs6aa2MKQMAAQAB";
				else if (sProgramName == "HVAC")
					cl.ValidationKey = "ACAACADPXWRkm+WVkQMAAQAB";
				else if (sProgramName == "Plumbing")
					cl.ValidationKey = "ACAACACHmmZh9otoyQMAAQAB";
				else if (sProgramName == "Photometrics")
					cl.ValidationKey = "ACAACAC4CMUlM4Hf3wMAAQAB";

				cl.StorageMode = LicenseStorageMode.Machine;
			}
			if (pp == null)
			{
				// On a virtual machine the ProtectionPLUS license is bound only to computer name
				// and user name, so small hardware changes do not invalidate it.
				if (ProtectionPLUSLicense.IsVM())
					pp = new ProtectionPLUSLicense(sProgramName, new List<Licensing.SystemIdentifierAlgorithm>(new Licensing.SystemIdentifierAlgorithm[] { new Licensing.ComputerNameIdentifierAlgorithm(), new Licensing.UserNameIdentifierAlgorithm() }));
				else
					pp = new ProtectionPLUSLicense(sProgramName);
			}
		}

		/// <summary>
		/// Load license.
		/// </summary>
		/// <param name="sProgramName">Name of the program whose license is loaded.</param>
		public static void Load(string sProgramName)
		{
			// Creates the objects if needed and loads both licenses, ignoring the results. Callers
			// read pp and cl afterwards.
			CreateLicense(sProgramName);
			cl.Load();
			pp.Load();
		}

		/// <summary>
		/// Show license activation dialog.
		/// </summary>
		public static void Activate(string sProgramName)
		{
			// Both licenses are loaded first so the activation form starts from the current stored
			// state.
			CreateLicense(sProgramName);
			cl.Load();
			pp.Load();

			LicenseActivateForm licenseActivateForm = new LicenseActivateForm(sProgramName);
			Autodesk.AutoCAD.ApplicationServices.Application.ShowModalDialog(licenseActivateForm);
			licenseActivateForm.Dispose();
		}

		/// <summary>
		/// Enter license info.
		/// </summary>
		public static void btnActivate_Click(Form dialog, TextBox textLicenseCode, TextBox textPassword, string sProgramName, TextBox textEmail)
		{
			// The email is saved even when the rest of the input is rejected.
			if (textEmail.Text != "")
				DMUtil.RegPut("email", textEmail.Text);

			if (textLicenseCode.Text == "")
			{
				MessageBox.Show(dialog, "Copy your license ID from the email we sent to this dialog box.", "DorleRa " + sProgramName);
				textLicenseCode.Focus();
				textLicenseCode.SelectAll();
				return;
			}

			// remove blank spaces due to word wrapping
			string sLicenseCode = textLicenseCode.Text;
			// Spaces and tabs are removed because the ID may be pasted from wrapped text.
			sLicenseCode = sLicenseCode.Replace(" ", "");
			sLicenseCode = sLicenseCode.Replace("\t", "");

			//Protection Plus License
			if (sLicenseCode.Length > 0 && Char.IsDigit(sLicenseCode[0]))
			{
				// A ProtectionPLUS ID cannot be activated without a password. The user may be sent
				// to a request page, and focus then returns to the password box.
				if (textPassword.Text == "")
				{
					if (DMUtil.DoTaskDialog(sProgramName, "Activation Password Needed", "This license ID requires an activation password.", "Request activation password", "Enter activation password", 2) == 1)
					{
						if (sProgramName == "Electrical")
							DMUtil.Browse("http://www.vendor.example/license/electrical.html");
						else if (sProgramName == "HVAC")
							DMUtil.Browse("http://www.vendor.example/license/hvac.html");
						else if (sProgramName == "Plumbing")
							DMUtil.Browse("http://www.vendor.example/license/plumbing.html");
						else if (sProgramName == "Photometrics")
							DMUtil.Browse("http://www.vendor.example/license/photometrics.html");
					}

					textPassword.Focus();
					textPassword.SelectAll();
					return;
				}

				// Installation name identifies this user and computer
				string sInstallationName = "";
				if (textEmail.Text != "")
					sInstallationName += textEmail.Text + ", ";
				sInstallationName += System.Environment.UserName + ", " + System.Environment.MachineName;
				// The installation name is "email, user, machine", with the email part omitted
				// when it is blank.
				pp.InstallationName = sInstallationName;

				// Split license code and license file if available
				string[] sArr = sLicenseCode.Split(new char[] { ':' });

				// Remove blank spaces from password
				string sPassword = textPassword.Text;
				sPassword = sPassword.Replace(" ", "");
				sPassword = sPassword.Replace("\t", "");

				// Activate license online
				bool bActivated = pp.ActivateOnline(DMUtil.atoi(sArr[0]), sPassword);

				bool bLoaded = false;
				string sLoadError = "";
				if (bActivated)
				{
					// If running as a VM, small changes cause the license to become invalidated. Drastically reduce the amount of unique configuration data so that small changes don't cause the license to become tamporarily invalid.
					if (ProtectionPLUSLicense.IsVM())
						pp = new ProtectionPLUSLicense(sProgramName, new List<Licensing.SystemIdentifierAlgorithm>(new Licensing.SystemIdentifierAlgorithm[] { new Licensing.ComputerNameIdentifierAlgorithm(), new Licensing.UserNameIdentifierAlgorithm() }));
					else
						pp = new ProtectionPLUSLicense(sProgramName);
					bLoaded = pp.Load(out sLoadError);
				}
				if (bActivated && bLoaded)
				{
					DMAnalytics.SetTrait(DMAnalytics.Traits.ppLicenseId, pp.LicenseID.ToString());
					string sLicenseInfo = "\n\n" + pp.Customer.CompanyName;
					sLicenseInfo += "\n" + pp.QuantityOrdered + DMUtil.MakePlural(pp.QuantityOrdered, " License", " Licenses");
					// Without a CryptoLicense part, the program's safety license is installed
					// alongside the ProtectionPLUS license.
					if (sArr.Length < 2)
					{
						SetFallbackLicense(sProgramName);
						if (pp.EffectiveEndDate != DateTime.MinValue)
							sLicenseInfo += "\nExpires on " + pp.EffectiveEndDate.ToShortDateString();
					}
					else
					{
						cl.LicenseCode = sArr[1];
						// A CryptoLicense part that saves is shown as permanent with a support end
						// date. If it does not save, the safety license is installed instead.
						if (cl.Save())
						{
							if (pp.EffectiveEndDate != DateTime.MinValue)
								sLicenseInfo += "\nPermanent license\nSupport and upgrades expire on " + pp.EffectiveEndDate.ToShortDateString();
						}
						else
						{
							SetFallbackLicense(sProgramName);
							if (pp.EffectiveEndDate != DateTime.MinValue)
								sLicenseInfo += "\nExpires on " + pp.EffectiveEndDate.ToShortDateString();
						}
					}

					MessageBox.Show(dialog, "License installed." + sLicenseInfo, "DorleRa " + sProgramName);
					dialog.Close();

					// Clears the cached result so the next Check loads the newly installed license
					// instead of taking the fast path.
					bLicensed = false;
					return;
				}
				else
				{
					string sActivateStatus = "\n\nActivated: ";
					string sLoadStatus = "\nLoaded: ";
					if (bActivated)
						sActivateStatus += "Success";
					else
						sActivateStatus += "Failed";
					if (bLoaded)
					{
						sLoadStatus += "Success";
					}
					else
					{
						sLoadStatus += "Failed";
						if (sLoadError != "")
							sLoadStatus += "\n" + sLoadError;
					}

					// When activation fails but a CryptoLicense part exists, execution falls
					// through to the CryptoLicense path with that part as the code.
					if (sArr.Length > 1)
					{
						// try the CryptoLicense part of the license ID
						sLicenseCode = sArr[1];
					}
					else
					{
						// With no library error to report, the help email carries only the
						// activate and load status lines.
						if (pp.LastError == null)
						{
							DMUtil.EmailTaskDialog(sProgramName, "Activation Failed", "Error activating license.", "License Activation Failed", "My license activation failed.\n\nLicense ID: " + sLicenseCode + "\nPassword: " + sPassword + "\n\npp.LastError is null." + sActivateStatus + sLoadStatus, "Try activating again");
							return;
						}
						else if (pp.LastError.ExtendedErrorNumber == 5013)	// Maximum activations have been exceeded
						{
							if (DMUtil.DoTaskDialog(sProgramName, "You have reached the maximum number of activations for your license.", "Contact us and we will increase your activation limit.\n\nPhone number: 866-555-0100 x2", "Send an email to support@vendor.example", "Cancel", 2) == 1)
							{
								DMUtil.EmailTaskDialog("Error activating license.", "", "Activation Limit Reached", "I have reached the maximum number of activations on my license. Can you please increase my activation limit for me?\n\nLicense ID: " + sLicenseCode);
							}
							bLicensed = false;
							return;
						}
						else if (pp.LastError.ExtendedErrorNumber == 5019)	// This license has already expired.
						{
							if (DMUtil.DoTaskDialog(sProgramName, "Your license has expired.", "Contact us to renew your subscription.\n\nPhone number: 866-555-0100 x2", "Send an email to support@vendor.example", "Cancel", 2) == 1)
							{
								DMUtil.EmailTaskDialog("License has expired.", "", "License Expired", "My license has expired. Can you please help me renew it?\n\nLicense ID: " + pp.LicenseID + "\n\nExpiration Error Code 3\nExpiration Date: " + pp.EffectiveEndDate.ToString("d") + pp.GetError());
							}
							bLicensed = false;
							return;
						}
						else
						{
							DMUtil.EmailTaskDialog(sProgramName, "Activation Failed", "Error activating license." + pp.GetError(), "License Activation Failed", "My license activation failed.\n\nLicense ID: " + sLicenseCode + "\nPassword: " + sPassword + pp.GetError() + sActivateStatus + sLoadStatus, "Try activating again");
						}

						// Only the generic failure branch reaches this point. For this error,
						// focus returns to the license ID box so the user can correct it.
						if (pp.LastError.ExtendedErrorNumber == 5008)
						{
							// Invalid sub key
							textLicenseCode.Focus();
							textLicenseCode.SelectAll();
						}
						return;
					}
				}
			}

			// CryptoLicense license
			string sOldEntry = cl.LicenseCode;
			cl.LicenseCode = sLicenseCode;
			if (!cl.Save())
			{
				DMUtil.EmailTaskDialog(sProgramName, "Error Saving License", "Error saving license.\n\nError Code: " + cl.Status.ToString(), "Error Saving CL License", "There was an error saving my CL license file.\n\nCL Error Code: " + cl.Status.ToString() + "\n\nLicense ID: " + sLicenseCode);
			}
			if (cl.Status == LicenseStatus.OK)
			{
				DMAnalytics.SetTrait(DMAnalytics.Traits.cryptoLicenseId, cl.LicenseCode);
				// An HSContactID user-data field on the new license is copied to the registry and
				// to analytics when present and non-empty.
				string sHSContactIDFromCL = cl.GetUserDataFieldValue("HSContactID", "#");
				if (sHSContactIDFromCL != null && sHSContactIDFromCL != "")
				{
					DMUtil.RegPut("HSContactID", sHSContactIDFromCL);
					DMAnalytics.HSContactID = sHSContactIDFromCL;
				}
				// A working CryptoLicense entered here replaces any ProtectionPLUS license.
				pp.Clear();
				string sExpiresBit = "";
				// The expiry wording prefers a fixed date, then unique usage days, then elapsed
				// usage days. The last is turned into a date by adding the remaining days to the
				// current UTC date.
				if (cl.HasDateExpires)
					sExpiresBit = "\n\nLicense expires on " + cl.DateExpires.ToShortDateString() + ".";
				else if (cl.HasMaxUniqueUsageDays)
				{
					if (cl.RemainingUniqueUsageDays == 0)
						sExpiresBit = "\n\nLicense has expired.";
					else
						sExpiresBit = "\n\nLicense expires after " + cl.RemainingUniqueUsageDays + " more " + DMUtil.MakePlural(cl.RemainingUniqueUsageDays, "day", "days") + " of use.";
				}
				else if (cl.HasMaxUsageDays)
				{
					if (cl.RemainingUsageDays == 0)
						sExpiresBit = "\n\nLicense has expired.";
					else
						sExpiresBit = "\n\nLicense expires on " + DateTime.UtcNow.AddDays(cl.RemainingUsageDays).ToShortDateString() + ".";
				}
				MessageBox.Show(dialog, "License installed." + sExpiresBit, "DorleRa " + sProgramName);
				dialog.Close();

				bLicensed = false;
			}
			else if (cl.Status == LicenseStatus.Expired && cl.IsFeaturePresentEx(1))
			{
				pp.Clear();
				MessageBox.Show(dialog, "Permanent license installed.\n\nSupport and upgrades expired on " + cl.DateExpires.ToShortDateString() + ".", "DorleRa " + sProgramName);
				dialog.Close();

				bLicensed = false;
			}
			else
			{
				if (cl.Status == LicenseStatus.Invalid)
				{
					DMUtil.EmailTaskDialog(sProgramName, "Invalid License ID", "The license ID that was entered is not valid.", "My license ID is invalid.\n\nLicense ID: " + sLicenseCode);
					textLicenseCode.Focus();
					textLicenseCode.SelectAll();
				}
				else
				{
					DMUtil.EmailTaskDialog(sProgramName, "License Error", "There was an error with the license ID that was entered.\n\nError Code: " + cl.Status.ToString(), "My license ID is invalid.\n\nError Code: " + cl.Status.ToString() + "\n\nLicense ID: " + sLicenseCode);
				}

				// Restore previous license
				cl.LicenseCode = sOldEntry;
				cl.Save();
			}

			// reload cl; the message can be "License loading error" but the title says the license is installed. this is because the IsTrial was show based on the old license and there need to checked after the new license is loaded
			if (!cl.Load())
			{
				DMUtil.EmailTaskDialog(sProgramName, "License Loading Error", "There was an error loading the license.\n\nError Code: " + cl.Status.ToString(), "There was an error loading my license.\n\nError Code: " + cl.Status.ToString() + "\n\nLicense ID: " + sLicenseCode);
			}
		}

		/// <summary>
		/// Create expired demo license for testing purposes.
		/// </summary>
		public static void CreateExpiredLicense(string sProgramName)
		{
			pp.Clear();
			if(ProtectionPLUSLicense.IsVM())
				pp = new ProtectionPLUSLicense(sProgramName, new List<Licensing.SystemIdentifierAlgorithm>(new Licensing.SystemIdentifierAlgorithm[] { new Licensing.ComputerNameIdentifierAlgorithm(), new Licensing.UserNameIdentifierAlgorithm() }));
			else
				pp = new ProtectionPLUSLicense(sProgramName);

			cl.Deactivate();
			cl.Save();
		}

		/// <summary>
		/// Return the expiration date/time as a nice string.
		/// </summary>
		/// <returns></returns>
		public static string GetExpirationText()
		{
			// The ProtectionPLUS license takes priority. If it loads but has no end date, "not
			// currently installed" is returned without checking the CryptoLicense.
			if (pp.Load())
			{
				if (pp.EffectiveEndDate != DateTime.MinValue)
					return "License expires on " + pp.EffectiveEndDate.ToShortDateString() + ".";
			}
			else
			{
				if (cl.HasDateExpires)
					return "License expires on " + cl.DateExpires.ToShortDateString() + ".";
				else if (cl.HasMaxUniqueUsageDays)
				{
					if (cl.RemainingUniqueUsageDays == 0)
						return "License has expired.";
					else
						return "License expires after " + cl.RemainingUniqueUsageDays + " more " + DMUtil.MakePlural(cl.RemainingUniqueUsageDays, "day", "days") + " of use.";
				}
				else if (cl.HasMaxUsageDays)
				{
					if (cl.RemainingUsageDays == 0)
						return "License has expired.";
					else
						return "License expires on " + DateTime.UtcNow.AddDays(cl.RemainingUsageDays).ToShortDateString() + ".";
				}
			}

			return "License is not currently installed.";
		}

		/// <summary>
		/// Return the information used for the add-in's "About DorleRa" dialog.
		/// </summary>
		/// <returns></returns>
		public static string AboutString(string sProgramName)
		{
			// Builds up to three parts: who the license is for, how many seats, and the expiry.
			// Example: a floating ProtectionPLUS license with 5 seats gives a quantity part of "5
			// Floating Licenses". Each missing part becomes an empty string.
			Load(sProgramName);

			string sLicenseTypeName = "";
			string sQuantityText = "";
			string sLicenseExpiration = "";

			if (pp.Load())
			{
				// Licensed to John Doe Software Company 
				// 01001 75 Licenses 
				// Expires on February 26, 2014
				sLicenseTypeName = "\nLicensed to " + pp.Customer.CompanyName + "\nLicense ID " + pp.LicenseID;

				if (pp.IsFloating())
					sQuantityText = "\n" + pp.QuantityOrdered + " Floating" + DMUtil.MakePlural(pp.QuantityOrdered, " License", " Licenses");
				else
					sQuantityText = "\n" + pp.QuantityOrdered + DMUtil.MakePlural(pp.QuantityOrdered, " License", " Licenses");

				if (pp.EffectiveEndDate != DateTime.MinValue)
				{
					// Feature 1 on the CryptoLicense marks the ProtectionPLUS end date as the end
					// of support and upgrades rather than of the license.
					if (cl.IsFeaturePresentEx(1) == true)		// PERMANENT
					{
						if (pp.EffectiveEndDate < DateTime.Now)
							sLicenseExpiration = "\nPermanent license\nSupport and upgrades expired on " + pp.EffectiveEndDate.ToShortDateString();
						else
							sLicenseExpiration = "\nPermanent license\nSupport and upgrades expire on " + pp.EffectiveEndDate.ToShortDateString();
					}
					else
					{
						sLicenseExpiration = "\nLicense expires on " + pp.EffectiveEndDate.ToShortDateString();
					}
				}
				// When the safety license is active, its stored reason and its own expiry are
				// added. An empty reason prints "License is properly configured." instead.
				if (bUsingSafety)
				{
					sLicenseExpiration += "\n\n";
					if (sSafetyLicenseReason != "")
						sLicenseExpiration += sSafetyLicenseReason + "\n";
					else
						sLicenseExpiration += "License is properly configured.\n";

					if (cl.HasDateExpires)
						sLicenseExpiration += "Safety license expires on " + cl.DateExpires.ToShortDateString();
					else if (cl.HasMaxUniqueUsageDays)
						sLicenseExpiration += "Safety license expires in " + cl.RemainingUniqueUsageDays + " more " + DMUtil.MakePlural(cl.RemainingUniqueUsageDays, "day", "days") + " of use";
				}
			}
			else
			{
				// Licensed to John Doe Software Company 
				// 01001 50 Licenses 
				// Expires on February 26, 2014 

				sLicenseTypeName = cl.GetUserDataFieldValue("Company", "#");
				if (sLicenseTypeName == null || sLicenseTypeName == "")
					sLicenseTypeName = "";
				else
					sLicenseTypeName = "\nLicensed to " + sLicenseTypeName;

				sQuantityText = cl.GetUserDataFieldValue("Licenses", "#");
				// A seat count of "0" is treated as missing, the same as null or empty.
				if (sQuantityText == null || sQuantityText == "0" || sQuantityText == "")
					sQuantityText = "";
				else
					sQuantityText = "\n" + sQuantityText + DMUtil.MakePlural(DMUtil.atoi(sQuantityText), " License", " Licenses");

				sLicenseExpiration = "";
				if (cl.HasDateExpires)
				{
					if (cl.IsFeaturePresentEx(1) == true)		// PERMANENT
					{
						if (cl.DateExpires < DateTime.Now)
							sLicenseExpiration = "\nPermanent license\nSupport and upgrades expired on " + cl.DateExpires.ToShortDateString();
						else
							sLicenseExpiration = "\nPermanent license\nSupport and upgrades expire on " + cl.DateExpires.ToShortDateString();
					}
					else
					{
						sLicenseExpiration = "\nLicense expires on " + cl.DateExpires.ToShortDateString();
					}
				}
				else if (cl.HasMaxUniqueUsageDays)
				{
					if (cl.RemainingUniqueUsageDays == 0)
						sLicenseExpiration = "\nLicense has expired";
					else
						sLicenseExpiration = "\nLicense expires after " + cl.RemainingUniqueUsageDays + " more " + DMUtil.MakePlural(cl.RemainingUniqueUsageDays, "day", "days") + " of use";
				}
				else if (cl.HasMaxUsageDays)
				{
					if (cl.RemainingUsageDays == 0)
						sLicenseExpiration = "\nLicense has expired";
					else
						sLicenseExpiration = "\nLicense expires on " + DateTime.UtcNow.AddDays(cl.RemainingUsageDays).ToShortDateString();
				}
			}

			return sLicenseTypeName + sQuantityText + sLicenseExpiration;
		}

		public static string NameString(string sProgramName)
		{
			Load(sProgramName);

			// pp.Load is called again after Load, and the company name is returned only when this
			// second load succeeds.
			if (pp.Load())
			{
				return pp.Customer.CompanyName;
			}

			return "";
		}

		public static bool Expired(string sProgramName)
		{
			CreateLicense(sProgramName);
			// True only for a permanent (feature 1) CryptoLicense whose status is Expired. Unlike
			// Check, this does not compare the date with any release date.
			if (cl.Load() && cl.Status == LicenseStatus.Expired && cl.IsFeaturePresentEx(1))
				return true;
			return false;
		}

		public static void PrintValidation(string sProgramName)
		{
			CreateLicense(sProgramName);
			// pp is checked for null here, unlike elsewhere in the class. When it is missing or
			// does not load, a note is written to the active document's command line instead.
			if (pp != null && pp.Load())
			{
				pp.Validate(true);
			}
			else
			{
				Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument.Editor.WriteMessage("\nProtection Plus license not in use.");
			}
		}
	}
}
