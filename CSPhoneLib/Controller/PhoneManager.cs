/*
 * Controls a networked desk phone over HTTP. The constructor maps the model string to a vendor
 * family and endpoint, and each call, transfer, answer or hangup action builds a family-specific
 * XML or form body. SendRequest runs one body at a time: a BackgroundWorker starts an async POST,
 * RespCallback and ReadCallBack collect the reply, and fireOperationResponse posts the outcome
 * back through the SynchronizationContext. There it either sends the next body waiting in
 * requestsQueue or raises OnOperationResponse and clears requestInProgress. Rule sets compiled
 * lazily from settings rewrite or reject numbers before dialing, and they also drive the
 * drag-and-drop parser that turns dropped text into HTML with click-to-call links.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Timers;
using System.Windows;

using CSPhone.Common;
using CSPhone.Controller;

using NLog;

using Timer = System.Timers.Timer;

namespace CSPhone.Controller
{
	/// <summary>
	/// Each instance holds its own request flag, queue, in-flight list and debounce timestamps. The
	/// three delay TimeSpans are static, so every instance shares them.
	/// </summary>
	public class PhoneManager : APhoneManager
	{
		/// <summary>
		/// Order matters: the constructor takes the first entry whose name is a case-insensitive
		/// prefix of the model string. Each specific model precedes its bare family entry, so a
		/// string that starts with a model name resolves to that model, and a string that starts
		/// with only the family name falls through to the family entry.
		/// </summary>
		private enum PhoneType {
			UnknownTelephoneType,
			Polycom_IP331,
			Polycom_IP335,
			Polycom_IP550,
			Polycom_IP560,
			Polycom_IP650,
			Polycom_IP6000,
			Polycom_IP7000,
			Polycom_VVX300,
			Polycom_VVX410,
			Polycom_VVX500,
			Polycom_VVX600,
			Cisco_SPA303,
			Cisco_SPA504,
			Cisco_SPA525,
			Cisco_SPA232,
			Yealink_T40P,
			Yealink_T41P,
			Yealink_T42G,
			Yealink_T46G,
			Yealink_T48G,
			Polycom,
			Cisco,
			Yealink
		}

		#region public properties

		/// <summary>
		/// PrivateIP keeps the bare host as given; the full request URL is built separately into
		/// address.
		/// </summary>
		public string PrivateIP { get; private set; }
		public string UserName { get; private set; }
		public string Password { get; private set; }
		public string Model { get; private set; }
		public string Puid { get; private set; }

		#endregion

		#region async update

		/// <summary>
		/// Set by SendRequest and cleared only inside the callback that fireOperationResponse
		/// posts. Because a queued follow-up is sent in that same callback, the flag stays
		/// effectively set for the whole sequence.
		/// </summary>
		private bool requestInProgress = false;
		/// <summary>
		/// Every posted callback reads or changes requestsQueue and requestInProgress on this
		/// context, and retries are also posted through it.
		/// </summary>
		private SynchronizationContext context;
		/// <summary>
		/// Full endpoint URL for the detected family. It stays null for an unrecognised model, but
		/// every operation then takes its default branch, which sends nothing.
		/// </summary>
		private string address;
		private PhoneType type;
		private string requestContentType;

		#endregion

		/// <summary>
		/// The delay settings are in milliseconds. The model string selects the family, which fixes
		/// the endpoint path, the content type and the digest credential.
		/// </summary>
		public PhoneManager(SynchronizationContext context,
							string address, string username, string password,
							string type, string puid)
		{
			logger.Trace( "Creating..." );

			PrivateIP = address;
			UserName = username;
			Password = password;
			this.Model = type;
			this.Puid = puid;

			// These are static fields, so constructing another manager overwrites the delays used
			// by all existing instances.
			PhoneManager.clickToCallDelay = new TimeSpan(0, 0, 0, 0, SettingsContainer.GetSettingInt(SettingType.ClickToCallDelay));
			PhoneManager.answerDelay      = new TimeSpan(0, 0, 0, 0, SettingsContainer.GetSettingInt(SettingType.AnswerDelay));
			PhoneManager.releaseDelay     = new TimeSpan(0, 0, 0, 0, SettingsContainer.GetSettingInt(SettingType.ReleaseDelay));
			
			this.context = context;

			// предварительные действия
			this.type = PhoneType.UnknownTelephoneType;

			// A null model string throws here, because StartsWith is called on it. When no entry
			// matches, the type stays UnknownTelephoneType.
			foreach( PhoneType x in Enum.GetValues(typeof(PhoneType)) ) {
				if( type.StartsWith(x.ToString(), StringComparison.OrdinalIgnoreCase) ) {
					this.type = x;
					break;
				}
			}

			// The credential is stored under the exact endpoint URI, so it is offered only for
			// requests to that URL. An unknown model adds no entry.
			credcache = new CredentialCache();
			// The families differ in path and body format: the push path with its own content
			// type, the CGI Execute path with form encoding, and the bare host with text/xml.
			switch(this.type)
			{
				// Polycom
				case PhoneType.Polycom_IP331:
				case PhoneType.Polycom_IP335:
				case PhoneType.Polycom_IP550: 
				case PhoneType.Polycom_IP560:
				case PhoneType.Polycom_IP650:
				case PhoneType.Polycom_IP6000:
				case PhoneType.Polycom_IP7000:
				case PhoneType.Polycom_VVX300:
				case PhoneType.Polycom_VVX410:
				case PhoneType.Polycom_VVX500:
				case PhoneType.Polycom_VVX600:
				case PhoneType.Polycom:
					this.address = "http://" + address + "/push";
					requestContentType = "application/x-com-polycom-spipx";
					credcache.Add(new Uri(this.address), "Digest", new NetworkCredential(username, password));
					break;

				// Cisco
				case PhoneType.Cisco_SPA303:
				case PhoneType.Cisco_SPA504:
				case PhoneType.Cisco_SPA525:
				case PhoneType.Cisco:
					this.address = "http://" + address + "/CGI/Execute";
					requestContentType = "application/x-www-form-urlencoded";
					credcache.Add(new Uri(this.address), "Digest", new NetworkCredential(username, password));
					break;

				// Yealink
				case PhoneType.Yealink_T40P :
				case PhoneType.Yealink_T41P :
				case PhoneType.Yealink_T42G :
				case PhoneType.Yealink_T46G :
				case PhoneType.Yealink_T48G :
				case PhoneType.Yealink :
					this.address = "http://" + address;
					requestContentType = "text/xml";
					credcache.Add(new Uri(this.address), "Digest", new NetworkCredential(username, password));
					break;
			}

			// The password is replaced by a fixed mask so it never reaches the log.
			logger.Debug("Created phone manager for \"{0}\" on <{1} {2} {3}>, delays c{4} a{5} r{6}",
				this.type.ToString(), this.address, username, "********",
				PhoneManager.clickToCallDelay.TotalMilliseconds, PhoneManager.answerDelay.TotalMilliseconds, PhoneManager.releaseDelay.TotalMilliseconds);
		}
		
		/// <summary>
		/// This initializer runs before the constructor body, which replaces the instance anyway.
		/// </summary>
		private CredentialCache credcache = new CredentialCache();

		/// <summary>
		/// Must run on the context thread, because fireOperationResponse calls it from a posted
		/// callback and the flag and queue are not locked. A busy rejection raises
		/// OnOperationResponse synchronously, without posting, and leaves the queue untouched. The
		/// retry argument lets the retry path get past the busy guard.
		/// </summary>
		private void SendRequest(string postData, bool retry = false)
		{
			if(requestInProgress && !retry) {
				if(OnOperationResponse != null) {
					OnOperationResponse( new PhoneManagerState(false, "Another request to the phone is still running.") );
				}
				return;
			}

			// will run as an asynchronous operation
			// caller will be notified via OnOperationResponse event

			requestInProgress = true;

			// start background task
			BackgroundWorker bw = new BackgroundWorker();

			// Only the connect, the body write and BeginGetResponse run on the worker thread. The
			// reply arrives later in RespCallback on a thread-pool thread.
			bw.DoWork += (sender, args) => {

				// Data structure to contain state of the request.
				RequestState reqstate = new RequestState();
				reqstate.retry = retry;
				reqstate.postData = postData;

				try
				{
					// Create a HttpWebRequest.
					HttpWebRequest req = (HttpWebRequest)WebRequest.Create(address);

					req.Method = "POST";
					req.KeepAlive = false;
            		// Sends the cached digest header up front instead of waiting for a 401
            		// challenge on every request.
            		req.PreAuthenticate = true; // setting to true to include the header in the request
            		// Without this, the body would be held back until the phone answered with 100
            		// Continue.
            		req.ServicePoint.Expect100Continue = false;
					req.Credentials = credcache;
					
					req.ContentType = requestContentType;
					// Both timeouts use the same millisecond setting.
					req.Timeout = SettingsContainer.GetSettingInt(SettingType.ConnectToPhoneTimeout);
					req.ReadWriteTimeout = SettingsContainer.GetSettingInt(SettingType.ConnectToPhoneTimeout);

					// Write data to the stream
					using(StreamWriter sw = new StreamWriter(req.GetRequestStream())) {
						// GetRequestStream opens the connection, so an unreachable phone throws
						// here and is reported through the catch below.
						sw.Write(postData);
					}

					// Request is stored before the state joins the list, so Dispose always finds a
					// request to abort.
					reqstate.Request = req;

					// The in-flight list is shared with the callback threads and with Dispose, so
					// every access to it takes this lock.
					lock(this) {
						requests.Add( reqstate );
					}

					// Issue the async request.
					logger.Info("Sending to phone <" + address + ">: " + postData);
					// Returns at once. Completion, failure or retry is handled in RespCallback
					// with this same state object.
					req.BeginGetResponse(new AsyncCallback(RespCallback), reqstate);
				}
				catch (Exception e) {
					
					// The state is removed before reporting, so Dispose will not try to abort a
					// request that never started.
					lock(this) {
						requests.Remove(reqstate);
					}

					fireOperationResponse(false, "Unable to connect to the phone.", e);
				}
			};

			// Catches only exceptions thrown inside DoWork but outside its try block, such as from
			// creating the state. Everything else is reported by the catch.
			bw.RunWorkerCompleted += (sender, e) => {
				if(e.Error != null) {
					fireOperationResponse(false, e.Error.Message, e.Error);
				}
			};

			bw.RunWorkerAsync();
		}
		
		#region async networking

		/// <summary>
		/// Per-request carrier passed as AsyncState through both callbacks. It keeps postData and
		/// retry so RespCallback can resend the same body once.
		/// </summary>
		public class RequestState
		{
			// This class stores the State of the request.
			public static int BufferSize = 1024;
			/// <summary>
			/// Collects the response text across the chained reads.
			/// </summary>
			public StringBuilder RequestData;
			public byte[] BufferRead;
			public WebRequest Request;
			public Stream ResponseStream;
			// Create Decoder for appropriate enconding type.
			public Decoder StreamDecode = Encoding.UTF8.GetDecoder();
			/// <summary>
			/// True only for the single resend made after a WebException; a second failure is then
			/// reported instead of retried.
			/// </summary>
			public bool retry;
			public string postData = "";

			public RequestState()
			{
				PhoneManager.logger.Trace("Create push request to phone");
				// The buffer is sized from BufferSize at the moment the state is created.
				BufferRead = new byte[PhoneManager.RequestState.BufferSize];
				RequestData = new StringBuilder(String.Empty);
				Request = null;
				ResponseStream = null;
			}
		}

		/// <summary>
		/// Bodies waiting for the current request to finish, filled by the transfer path.
		/// fireOperationResponse sends them one at a time and clears them all on the first failure,
		/// so the rest of a multi-key sequence is dropped.
		/// </summary>
		private Queue<string> requestsQueue = new Queue<string>();

		/// <summary>
		/// In-flight request states, kept so Dispose can abort them. Every success and failure path
		/// removes its own entry.
		/// </summary>
		private List<RequestState> requests = new List<RequestState>();

		/// <summary>
		/// Runs on a thread-pool thread when the phone answers or the request fails. On success it
		/// starts the read chain; on failure it retries or reports.
		/// </summary>
		private void RespCallback(IAsyncResult ar)
		{
			// Get the RequestState object from the async result.
			RequestState reqstate = (RequestState)ar.AsyncState;

			try
			{
				// EndGetResponse throws a WebException for a network error, a timeout, an abort or
				// a non-success HTTP status.
				Stream responseStream = reqstate.Request.EndGetResponse(ar).GetResponseStream();
				reqstate.ResponseStream = responseStream;
				// Begin reading the response.
				responseStream.BeginRead(reqstate.BufferRead, 0, RequestState.BufferSize, new AsyncCallback(ReadCallBack), reqstate);
			}
			catch (WebException e_) {
				lock(this) {
					requests.Remove(reqstate);
				}

				// A WebException gets exactly one retry, after a one second pause. The retry is
				// posted back through the context so SendRequest runs on the owning thread. It
				// passes retry=true so it gets past the in-progress guard, which is still set. A
				// second failure, or a request that Dispose aborted, is reported to the caller
				// instead of retried.
				if(!reqstate.retry && e_.Status != WebExceptionStatus.RequestCanceled) {
					logger.Warn("Retry due to an error from phone <" + address + ">: " + e_.Message);
					// Blocks this callback thread, not the context thread.
					Thread.Sleep(1 /*sec*/ * 1000);

					context.Post( (param) => {
							SendRequest(param as string, true);
						}, reqstate.postData);
				} else {
					fireOperationResponse(false, "Unable to connect to the phone. " + e_.Status, e_);
				}
			}
			catch (Exception e) {
				lock(this) {
					requests.Remove(reqstate);
				}

				fireOperationResponse(false, "Unable to connect to the phone. ", e);
			}
		}

		/// <summary>
		/// Each completed read appends its bytes and starts another read into the same buffer. A
		/// read of zero bytes marks the end of the body and triggers the success report.
		/// </summary>
		private void ReadCallBack(IAsyncResult asyncResult)
		{
			RequestState reqstate = (RequestState)asyncResult.AsyncState;

			try {
				Stream responseStream = reqstate.ResponseStream;
				int read = responseStream.EndRead(asyncResult);
				// Read the response and continue reading.
				if(read > 0)
				{
					char[] charBuffer = new char[RequestState.BufferSize];
					int len = reqstate.StreamDecode.GetChars(reqstate.BufferRead, 0, read, charBuffer, 0);
					reqstate.RequestData.Append( Encoding.ASCII.GetString(reqstate.BufferRead, 0, read) );
					responseStream.BeginRead(reqstate.BufferRead, 0, RequestState.BufferSize, new AsyncCallback(ReadCallBack), reqstate);
				}
				else
				{
					// A successful reply with an empty body is reported as the text OK.
					if(reqstate.RequestData.Length > 0) {
						string stringContent = reqstate.RequestData.ToString();
						fireOperationResponse(true, stringContent);
					} else {
						fireOperationResponse(true, "OK");
					}
					// The stream is closed only after the result has been posted.
					responseStream.Close();

					lock(this) {
						requests.Remove(reqstate);
					}
				}
			} catch(Exception e) {
				reqstate.ResponseStream.Close();
				lock(this) {
					requests.Remove(reqstate);
				}

				fireOperationResponse(false, "Unable to connect to the phone.", e);
			}
		}

		#endregion

		#region async update

		/// <summary>
		/// Logs on the calling thread, then hands the outcome to the context. The posted step
		/// applies the queue rules. Intermediate successes in a sequence raise no event, so a
		/// transfer to 12 (transfer key, 1, 2, confirm: four requests) produces a single
		/// OnOperationResponse, for the final reply or for the first failure.
		/// </summary>
		private void fireOperationResponse(bool success, string comment, Exception e = null)
		{
			if(e != null) {
				logger.ErrorException("Exception from phone <" + address + ">: " + comment, e);
			} else {
				logger.Log(success ? LogLevel.Info : LogLevel.Warn, (success ? "Happy" : "Sad") + " response from phone <" + address + ">: " + comment);
			}

			// May be called with no request in flight, for example from an unsupported-model
			// branch. It still posts, and the posted step clears the flag.
			context.Post( (param) => {
				bool successParameter = (param as PhoneManagerState).success;
				if(!successParameter) {
					// A failure drops all queued steps, so the empty-queue branch below reports it
					// right away.
					requestsQueue.Clear();
				}
				if(requestsQueue.Count == 0) { // all requests executed?
					if(OnOperationResponse != null && requestsQueue.Count == 0) {
						OnOperationResponse( param as PhoneManagerState );
					}
					requestInProgress = false;
				} else { // send next request
					// Cleared first so that SendRequest's busy guard lets the next queued body
					// through; SendRequest then sets the flag again.
					requestInProgress = false;
					SendRequest(requestsQueue.Dequeue());
				}
			}, new PhoneManagerState(success, comment) );
		}

		#endregion

		#region normalization rules

		/// <summary>
		/// One compiled rule line of the form match=replacement. A blank match leaves Regexp null;
		/// such a rule only acts when its replacement is END or ERR.
		/// </summary>
		private class NormalizationRule
		{
			private string _match;
			private string _repl;
			private Regex _regexp;

			public string Match {
				get { return _match; }
			}
			public string Repl {
				get { return _repl; }
			}
			public Regex Regexp {
				get { return _regexp; }
			}

			public
			NormalizationRule( string match, string repl )
			{
				if( !String.IsNullOrWhiteSpace(match) ) {
					_match = match.Trim();
					// Default regex options; an invalid pattern throws here and aborts the whole
					// rule set's compilation.
					_regexp = new Regex(_match);
				}
				if( !String.IsNullOrWhiteSpace(repl) ) {
					// Trimmed, so a replacement cannot begin or end with whitespace. A blank
					// replacement becomes empty, which deletes the match.
					_repl = repl.Trim();
				} else {
					_repl = "";
				}
			}
		}

		enum NormalizationRuleType {
			DaDNormalizationRules, NormalizationRules, DisplayRules
		}

		// rules
		static private NormalizationRule[]
		compileNormalizationRules(string rulesSource)
		{
			// Splits the source on newlines and skips blank lines and lines starting with #. A
			// trailing carriage return is removed by Trim. Each remaining line must split on '='
			// into exactly two parts, so a pattern or replacement that itself contains '=' is
			// rejected. For example, ^8=+7 yields match ^8 and replacement +7. A blank source
			// yields an empty array.
			List<NormalizationRule> newRules = new List<NormalizationRule>();

			if( !String.IsNullOrWhiteSpace(rulesSource) )
			{
				string[] rules = rulesSource.Trim().Split('\n');

				foreach( string rule in rules )
				{
					if(!String.IsNullOrWhiteSpace(rule) && !rule.Trim().StartsWith("#")) {

						string[] split = rule.Trim().Split('=');
						if(split.Length != 2) {
							throw new Exception("Invalid normalization rule format: " + rule);
						}

						newRules.Add( new NormalizationRule(split[0], split[1]) );
					}
				}
			}

			return newRules.ToArray();
		}

		static NormalizationRule[] _compDaDNormalizationRules = null;
		static private
		NormalizationRule[] compDaDNormalizationRules
		{
			get {
				// Compiled once and cached for the life of the process, so later changes to the
				// setting are not picked up. After a compile failure the field stays null and the
				// getter returns null, so the next access tries again. A null set makes the rule
				// loop throw, and every caller catches that.
				if(_compDaDNormalizationRules == null) {
					try {
						_compDaDNormalizationRules = compileNormalizationRules( SettingsContainer.GetSetting( SettingType.DaDNormalizationRules ) );
					} catch( Exception e) {
						logger.ErrorException("Cannot compile DaDNormalizationRules", e);
					}
				}
				return _compDaDNormalizationRules;
			}
		}

		static NormalizationRule[] _compNormalizationRules = null;
		static private
		NormalizationRule[] compNormalizationRules
		{
			get {
				if(_compNormalizationRules == null) {
					try {
						_compNormalizationRules = compileNormalizationRules( SettingsContainer.GetSetting( SettingType.NormalizationRules ) );
					} catch( Exception e) {
						logger.ErrorException("Cannot compile NormalizationRules", e);
					}
				}
				return _compNormalizationRules;
			}
		}

		static NormalizationRule[] _compDisplayRules = null;
		static private
		NormalizationRule[] compDisplayRules
		{
			get {
				if(_compDisplayRules == null) {
					try {
						_compDisplayRules = compileNormalizationRules( SettingsContainer.GetSetting( SettingType.DisplayRules ) );
					} catch( Exception e) {
						logger.ErrorException("Cannot compile DisplayRules", e);
					}
				}
				return _compDisplayRules;
			}
		}

		// core normalization algorithm
		static private string
		NormalizePhoneInternal(string phoneNumber, ref string error, NormalizationRuleType rulesType = NormalizationRuleType.NormalizationRules)
		{
			NormalizationRule[] compNormalizationRules;

			switch( rulesType ) {
				case NormalizationRuleType.DisplayRules:
					compNormalizationRules = compDisplayRules;
					break;
				case NormalizationRuleType.DaDNormalizationRules:
					compNormalizationRules = compDaDNormalizationRules;
					break;
				case NormalizationRuleType.NormalizationRules:
					compNormalizationRules = PhoneManager.compNormalizationRules;
					break;
				default:
					throw new Exception("NormalizePhoneInternal called with out of range 'ruleType' parameter: " + rulesType.ToString());
			}

			string result = "";

			if( !String.IsNullOrWhiteSpace(phoneNumber) ) {

				result = phoneNumber.Trim();

				foreach(NormalizationRule normalize in compNormalizationRules)
				{
					// When a rewrite empties the number, the loop stops and the blank check below
					// reports it as a missing number.
					if( String.IsNullOrWhiteSpace(result) ) { // finish if phoneNumber is spoiled
						break;
					}

					// A blank-match rule is unconditional: =END stops and =ERR rejects. Any other
					// replacement on a blank match does nothing.
					if( String.IsNullOrWhiteSpace(normalize.Match) ) {
						if( normalize.Repl.Equals("END") ) {
							break;
						}
						if( normalize.Repl.Equals("ERR") ) {
							error = "Incorrect number specified. Please check the number and try again.";
							return "";
						}
					}
					else if( normalize.Repl.Equals("END") ) {
						if( normalize.Regexp.Match(result).Success == true ) {
							break;
						}
					}
					else if( normalize.Repl.Equals("ERR") ) {
						if( normalize.Regexp.Match(result).Success == true ) {
							error = "Incorrect number specified. Please check the number and try again.";
							return "";
						}
					}
					else if( normalize.Repl.Equals("END_IF_NOT") ) {
						if( normalize.Regexp.Match(result).Success != true ) {
							break;
						}
					}
					else if( normalize.Repl.Equals("ERR_IF_NOT") ) {
						if( normalize.Regexp.Match(result).Success != true ) {
							error = "Incorrect number specified. Please check the number and try again.";
							return "";
						}
					}
					else {
						// Replaces every match, and group references such as $1 in the replacement
						// are expanded.
						result = normalize.Regexp.Replace(result, normalize.Repl);
					}
				}
			}

			// Also catches null or whitespace input, which skips the loop entirely.
			if( String.IsNullOrWhiteSpace(result) ) {
				error = "No number specified. Please check the number and try again.";
				return "";
			}

			return result;
		}

		// utility functions
		static public string
		TestNormalizePhone(string sline)
		{
			try {
				string error = "";
				string phoneNumber = NormalizePhoneInternal(sline, ref error);
				if( !String.IsNullOrWhiteSpace(error) ) {
					return error;
				} else {
					return phoneNumber;
				}
			} catch(Exception e) {
				return e.Message;
			}
		}

		/// <summary>
		/// Uses the drag-and-drop rule set and returns "" on any rule error or exception.
		/// </summary>
		static public string DaDNormalizePhoneNoException(string sline)
		{
			try {
				string error = "";
				string phoneNumber = NormalizePhoneInternal(sline, ref error, NormalizationRuleType.DaDNormalizationRules);
				if( !String.IsNullOrWhiteSpace(error) ) {
					return "";
				} else {
					return phoneNumber;
				}
			} catch( Exception e) {
				logger.ErrorException(String.Format("Exception applying DaDNormalizationRules to number '{0}'", sline), e);
				return "";
			}
		}

		/// <summary>
		/// Same as the drag-and-drop variant but with the dialing rule set; "" signals failure.
		/// </summary>
		static public string NormalizePhoneNoException(string sline)
		{
			try {
				string error = "";
				string phoneNumber = NormalizePhoneInternal(sline, ref error);
				if( !String.IsNullOrWhiteSpace(error) ) {
					return "";
				} else {
					return phoneNumber;
				}
			} catch( Exception e) {
				logger.ErrorException(String.Format("Exception applying NormalizationRules to number '{0}'", sline), e);
				return "";
			}
		}

		/// <summary>
		/// On failure it returns the input unchanged, so a displayed number is never blanked by a
		/// rule error.
		/// </summary>
		static public string DisplayPhoneNoException(string sline)
		{
			try {
				string error = "";
				string phoneNumber = NormalizePhoneInternal(sline, ref error, NormalizationRuleType.DisplayRules);
				if( !String.IsNullOrWhiteSpace(error) ) {
					return sline;
				} else {
					return phoneNumber;
				}
			} catch( Exception e) {
				logger.ErrorException(String.Format("Exception applying DisplayRules to number '{0}'", sline), e);
				return sline;
			}
		}

		#endregion

		/// <summary>
		/// The prefix becomes the name passed to OnPlacingCall, so listeners can tell a transfer
		/// from a plain call.
		/// </summary>
		public override void TransferTo(string phoneNumber)
		{
			InternalPlaceCallWithName(phoneNumber, PhoneManager.TransferPrefix, true);
		}

		public override void TransferToWithName(string phoneNumber, string name) {
			InternalPlaceCallWithName(phoneNumber, PhoneManager.TransferPrefix + name, true);
		}

		public override void PlaceCall(string phoneNumber)
		{
			InternalPlaceCallWithName(phoneNumber, "", false);
		}

		public override void PlaceCallWithName(string phoneNumber, string name) {
			InternalPlaceCallWithName(phoneNumber, name, false);
		}

		/// <summary>
		/// Defaults of 2 s, 1 s and 1 s apply until a constructor reloads them from settings.
		/// </summary>
		public static TimeSpan clickToCallDelay = new TimeSpan(0, 0, 2),
							   answerDelay      = new TimeSpan(0, 0, 1),
							   releaseDelay     = new TimeSpan(0, 0, 1);

		/// <summary>
		/// Starts one delay in the past, so the first call is not throttled.
		/// </summary>
		DateTime prevCall = DateTime.Now.Subtract(clickToCallDelay);
		/// <summary>
		/// Maps dialable characters to key names. Characters not in the map, such as '+' or ',',
		/// are silently skipped when digits are pushed as key presses.
		/// </summary>
		private Dictionary<char, string> convertDigits = new Dictionary<char, string>()
		{
			{ '0', "0" },
			{ '1', "1" },
			{ '2', "2" },
			{ '3', "3" },
			{ '4', "4" },
			{ '5', "5" },
			{ '6', "6" },
			{ '7', "7" },
			{ '8', "8" },
			{ '9', "9" },
			{ '*', "Star" },
			{ '#', "Pound" }
		};

		/// <summary>
		/// Calls made within clickToCallDelay of the previous one are dropped silently, with no
		/// response event. For example, with a 2000 ms delay a second click 1.5 s later is ignored.
		/// A number that fails normalization is reported as a failure and does not reset the
		/// throttle timer.
		/// </summary>
		public void InternalPlaceCallWithName(string phoneNumber, string name, bool transfer)
		{
			if(DateTime.Now.Subtract(prevCall).CompareTo(PhoneManager.clickToCallDelay) < 0) {
				return;
			}

			string phoneNumberToCall = phoneNumber;

			try {
				// normalize phone number
				string error = "";
				phoneNumberToCall = NormalizePhoneInternal(phoneNumber, ref error);
				if(!String.IsNullOrWhiteSpace(error)) {
					logger.Warn("Cannot apply NormalizationRules to number '{0}': {1}", phoneNumber, error);
					fireOperationResponse(false, error);
					return;
				}
			} catch(Exception e) {
				logger.ErrorException( String.Format("Exception applying NormalizationRules to number '{0}'", phoneNumber), e );
				fireOperationResponse(false, "Incorrect number specified. Please check the number and try again.");
				return;
			}

			if(transfer) {
				PlaceTransferSendRequest(name, phoneNumberToCall);
			} else {
				PlaceCallSendRequest(name, phoneNumberToCall);
			}
		}

		#region PlaceCall

		private void PlaceCallSendRequest(string name, string phoneNumberToCall) {
		// Pause markers p and P become commas.
		string realPhoneNumber = phoneNumberToCall.Replace('p', ',').Replace('P', ',');
		Regex regex = new Regex(",");

		// Set before the switch, so even an unsupported model restarts the throttle window.
		prevCall = DateTime.Now;
		switch(type)
			{
				// Polycom
				case PhoneType.Polycom_IP331:
				case PhoneType.Polycom_IP335:
				case PhoneType.Polycom_IP550: 
				case PhoneType.Polycom_IP560:
				case PhoneType.Polycom_IP650:
				case PhoneType.Polycom_IP6000:
				case PhoneType.Polycom_IP7000:
				case PhoneType.Polycom_VVX300:
				case PhoneType.Polycom_VVX410:
				case PhoneType.Polycom_VVX500:
				case PhoneType.Polycom_VVX600:
				case PhoneType.Polycom:
						// OnPlacingCall is raised with the normalized number, before the comma
						// rewrite and before SendRequest can reject a busy phone.
						RaisePlacingCallEvent(phoneNumberToCall, name);
						// Only the first comma is rewritten: 123p45 becomes 123,45 and then
						// 123;postd=,45. The other two families insert a space instead, giving 123
						// ,45.
						realPhoneNumber = regex.Replace(realPhoneNumber, ";postd=,", 1);
						SendRequest(
							"<PolycomIPPhone><Data priority='Critical'>" + 
							"tel://" + realPhoneNumber + ";Line1" + 
							"</Data></PolycomIPPhone>");
					break;

				// Cisco
				case PhoneType.Cisco_SPA303:
				case PhoneType.Cisco_SPA504:
				case PhoneType.Cisco_SPA525:
				case PhoneType.Cisco:
						RaisePlacingCallEvent(phoneNumberToCall, name);
						realPhoneNumber = regex.Replace(realPhoneNumber, " ,", 1);
						SendRequest(
							"XML=<CiscoIPPhoneExecute><ExecuteItem " +
							"Priority=\"0\" " +
							"URL=\"Dial:" + realPhoneNumber + "\" " +
							"/></CiscoIPPhoneExecute>");
					break;

				// Yealink
				// tested only T46G, but it should work for all this type of phone
				case PhoneType.Yealink_T40P :
				case PhoneType.Yealink_T41P :
				case PhoneType.Yealink_T42G :
				case PhoneType.Yealink_T46G :
				case PhoneType.Yealink_T48G :
				case PhoneType.Yealink :

					RaisePlacingCallEvent(phoneNumberToCall, name);
					realPhoneNumber = regex.Replace(realPhoneNumber, " ,", 1);
					SendRequest(
						"xml=<YealinkIPPhoneExecute><ExecuteItem URI=\"Dial:" + realPhoneNumber + "\"/>" + "</YealinkIPPhoneExecute>\n" );
					break;

				default:
						// Unknown models send nothing and only post a failure.
						fireOperationResponse(false, "\nYour phone model does not support click-to-call.\nPlease contact your administrator.");
					break;
			}
		}

		/// <summary>
		/// Only enqueues one key press per digit; fireOperationResponse sends each one after the
		/// previous reply succeeds.
		/// </summary>
		private void PushDigitsForPolycom(string number)
		{
			foreach(char ch in number)
			{
				if(convertDigits.ContainsKey(ch))
					requestsQueue.Enqueue(
						"<PolycomIPPhone><Data priority='Critical'>" +
							"Key:DialPad" + convertDigits[ch] +
						"</Data></PolycomIPPhone>");
			}
		}

		private void PushDigitsForCisco(string number)
		{
			foreach(char ch in number)
			{
				if(convertDigits.ContainsKey(ch))
					requestsQueue.Enqueue(
						"XML=<CiscoIPPhoneExecute><ExecuteItem " +
						"Priority=\"0\" " +
						"URL=\"Key:KeyPad" + convertDigits[ch] +"\" " +
						"/></CiscoIPPhoneExecute>");
			}
		}

		private void PushDigitsForYeaLink(string number)
		{
			foreach(char ch in number)
			{
				if(convertDigits.ContainsKey(ch))
					requestsQueue.Enqueue(
						"xml=<YealinkIPPhoneExecute><ExecuteItem " +
						"URI=\"Key:KEY_" + convertDigits[ch] + "\"/>" +
						"</YealinkIPPhoneExecute>"); 
			}
		}

		#endregion

		#region PlaceTransfer

		/// <summary>
		/// Sends the family's transfer key now, then queues one key press per digit and a confirm
		/// key. Example: 12p34 becomes 12,34 and is cut at the first pause to 12, which gives four
		/// requests in total.
		/// </summary>
		private void PlaceTransferSendRequest(string name, string phoneNumberToCall) {			
			// While another request runs the transfer key would be refused, so its digits and
			// confirm key must not be queued behind that request either.
			if(requestInProgress) {
				if(OnOperationResponse != null) {
					OnOperationResponse( new PhoneManagerState(false, "Another request to the phone is still running.") );
				}
				return;
			}

			string realPhoneNumber = phoneNumberToCall.Replace('p', ',').Replace('P', ',');
			// The split is limited to two parts, so only the text before the first pause is kept.
			string[] split = realPhoneNumber.Split(new[] {','}, 2);
			if(split.Length == 2) {
				// cannot execute more than 24-25 digits on every phone, so truncate splitted part
				realPhoneNumber = split[0];
			}

			prevCall = DateTime.Now;
			switch(type)
			{
				// Polycom
				case PhoneType.Polycom_IP331:
				case PhoneType.Polycom_IP335:
					RaisePlacingCallEvent(realPhoneNumber, name);
					// The queue is filled after this call. fireOperationResponse reads the queue
					// only inside context.Post, so the digits are in place before the first reply
					// is handled, as long as that post runs on this same thread.
					SendRequest("<PolycomIPPhone><Data priority='Critical'>Key:Softkey2</Data></PolycomIPPhone>");
					PushDigitsForPolycom(realPhoneNumber);
					requestsQueue.Enqueue(
						"<PolycomIPPhone><Data priority='Critical'>" +
						"Key:SoftKey1" +				
						"</Data></PolycomIPPhone>");
					break;
				case PhoneType.Polycom_IP550: 
				case PhoneType.Polycom_IP560:
				case PhoneType.Polycom_IP650:
				case PhoneType.Polycom_VVX300:
				case PhoneType.Polycom_VVX410:
				case PhoneType.Polycom_VVX500:
				case PhoneType.Polycom_VVX600:
				case PhoneType.Polycom:
					RaisePlacingCallEvent(realPhoneNumber, name);
					SendRequest("<PolycomIPPhone><Data priority='Critical'>Key:Softkey3</Data></PolycomIPPhone>");
					PushDigitsForPolycom(realPhoneNumber);
					requestsQueue.Enqueue(
						"<PolycomIPPhone><Data priority='Critical'>" +
						"Key:SoftKey1" +				
						"</Data></PolycomIPPhone>");
					break;
				case PhoneType.Polycom_IP6000:
				case PhoneType.Polycom_IP7000:
					// These two models send nothing and raise no placing event; only the failure
					// is posted.
					fireOperationResponse(false, "\nThe current version does not support transfer for your phone model.\nPlease contact your administrator.");
					break;

				// Cisco
				case PhoneType.Cisco_SPA303:
				case PhoneType.Cisco_SPA504:
				case PhoneType.Cisco:
					RaisePlacingCallEvent(realPhoneNumber, name);
					SendRequest( "XML=<CiscoIPPhoneExecute><ExecuteItem Priority=\"0\" " +
								"URL=\"Key:Soft4\" " +
								"/></CiscoIPPhoneExecute>" );
					PushDigitsForCisco(realPhoneNumber);
					requestsQueue.Enqueue(
						"XML=<CiscoIPPhoneExecute><ExecuteItem " +
						"Priority=\"0\" " +
						"URL=\"Key:Soft1\" " +
						"/></CiscoIPPhoneExecute>");
					break;
				// This model uses a different transfer soft key from the rest of its family. Its
				// digit and confirm steps are the same.
				case PhoneType.Cisco_SPA525:
					RaisePlacingCallEvent(realPhoneNumber, name);
					SendRequest( "XML=<CiscoIPPhoneExecute>" +
								 "<ExecuteItem Priority=\"0\" URL=\"Key:Soft3\" /></CiscoIPPhoneExecute>" );
					PushDigitsForCisco(realPhoneNumber);
					requestsQueue.Enqueue(
						"XML=<CiscoIPPhoneExecute><ExecuteItem " +
						"Priority=\"0\" " +
						"URL=\"Key:Soft1\" " +
						"/></CiscoIPPhoneExecute>");
					break;

				// Yealink
				// there is another soft key to transfer: URI=\"Key:SOFTKEY1\"/></YealinkIPPhoneExecute>
				// but they map differently on every phone model 
				// so desided to use a hotkey and tested only for T46G
				case PhoneType.Yealink_T40P :
				case PhoneType.Yealink_T41P :
				case PhoneType.Yealink_T42G :
				case PhoneType.Yealink_T46G :
				case PhoneType.Yealink_T48G :
				case PhoneType.Yealink :
					RaisePlacingCallEvent(realPhoneNumber, name);

					SendRequest(
						"xml=<YealinkIPPhoneExecute><ExecuteItem URI=\"Key:HOTKEY1\"/>" + "</YealinkIPPhoneExecute>" );

					PushDigitsForYeaLink(realPhoneNumber);

					requestsQueue.Enqueue(
						"xml=<YealinkIPPhoneExecute><ExecuteItem URI=\"Key:OK\"/></YealinkIPPhoneExecute>"); 
					break;

				default:
						fireOperationResponse(false, "\nYour phone model does not support transfer.\nPlease contact your administrator.");
					break;
			}
		}

		/// <summary>
		/// Raised synchronously on the caller's thread, not through the context.
		/// </summary>
		private void RaisePlacingCallEvent(string phoneNumberToCall, string name)
		{
			if(OnPlacingCall != null) {
				OnPlacingCall(phoneNumberToCall, name);
			}
		}

		/// <summary>
		/// A single key press with no throttle. Within the first family the first two models use
		/// softkey1 and the rest use softkey3.
		/// </summary>
		public override void CompleteTransfer() {
			switch(type)
			{
				// Polycom
				case PhoneType.Polycom_IP331:
				case PhoneType.Polycom_IP335:
					SendRequest( "<PolycomIPPhone><Data priority='Critical'>key:softkey1</Data></PolycomIPPhone>" );
					break;
				case PhoneType.Polycom_IP550: 
				case PhoneType.Polycom_IP560:
				case PhoneType.Polycom_IP650:
				case PhoneType.Polycom_VVX300:
				case PhoneType.Polycom_VVX410:
				case PhoneType.Polycom_VVX500:
				case PhoneType.Polycom_VVX600:
				case PhoneType.Polycom:
					SendRequest( "<PolycomIPPhone><Data priority='Critical'>key:softkey3</Data></PolycomIPPhone>" );
					break;
				case PhoneType.Polycom_IP6000:
				case PhoneType.Polycom_IP7000:
					fireOperationResponse(false, "\nThe current version does not support transfer for your phone model.\nPlease contact your administrator.");
					break;

				// Cisco
				case PhoneType.Cisco_SPA303:
				case PhoneType.Cisco_SPA504:
				case PhoneType.Cisco_SPA525:
				case PhoneType.Cisco:
					SendRequest( "XML=<CiscoIPPhoneExecute><ExecuteItem " +
								"Priority=\"0\" " +
								"URL=\"Key:Soft4\"" +
								"/></CiscoIPPhoneExecute>" );
					break;
				
				// Yealink
				case PhoneType.Yealink_T40P :
				case PhoneType.Yealink_T41P :
				case PhoneType.Yealink_T42G :
				case PhoneType.Yealink_T46G :
				case PhoneType.Yealink_T48G :
				case PhoneType.Yealink :
					SendRequest(
						"xml=<YealinkIPPhoneExecute><ExecuteItem URI=\"Key:HOTKEY1\"/>" + "</YealinkIPPhoneExecute>" );
					break;

				default:
						fireOperationResponse(false, "\nYour phone model does not support click-to-call.\nPlease contact your administrator.");
					break;
			}
		}

		/// <summary>
		/// Both model groups of the first family send the same soft key here.
		/// </summary>
		public override void CancelCompleteTransfer() {
			switch(type)
			{
				// Polycom
				case PhoneType.Polycom_IP331:
				case PhoneType.Polycom_IP335:
					SendRequest( "<PolycomIPPhone><Data priority='Critical'>key:softkey2</Data></PolycomIPPhone>" );
					break;
				case PhoneType.Polycom_IP550: 
				case PhoneType.Polycom_IP560:
				case PhoneType.Polycom_IP650:
				case PhoneType.Polycom_VVX300:
				case PhoneType.Polycom_VVX410:
				case PhoneType.Polycom_VVX500:
				case PhoneType.Polycom_VVX600:
				case PhoneType.Polycom:
					SendRequest( "<PolycomIPPhone><Data priority='Critical'>key:softkey2</Data></PolycomIPPhone>" );
					break;
				case PhoneType.Polycom_IP6000:
				case PhoneType.Polycom_IP7000:
					fireOperationResponse(false, "\nThe current version does not support transfer for your phone model.\nPlease contact your administrator.");
					break;

				// Cisco
				case PhoneType.Cisco_SPA303:
				case PhoneType.Cisco_SPA504:
				case PhoneType.Cisco_SPA525:
				case PhoneType.Cisco:
					SendRequest( "XML=<CiscoIPPhoneExecute><ExecuteItem " +
								"Priority=\"0\" " +
								"URL=\"Key:Soft2\"" +
								"/></CiscoIPPhoneExecute>" );
					break;
				
				// Yealink
				case PhoneType.Yealink_T40P :
				case PhoneType.Yealink_T41P :
				case PhoneType.Yealink_T42G :
				case PhoneType.Yealink_T46G :
				case PhoneType.Yealink_T48G :
				case PhoneType.Yealink :
					SendRequest("xml=<YealinkIPPhoneExecute><ExecuteItem URI=\"Key:CANCEL\"/></YealinkIPPhoneExecute>");
					break;

				default:
						fireOperationResponse(false, "\nYour phone model does not support click-to-call.\nPlease contact your administrator.");
					break;
			}
		}

		#endregion

		/// <summary>
		/// Unlike prevCall, these start at the creation time, so an answer or hangup within its
		/// delay right after construction is ignored.
		/// </summary>
		DateTime prevHangup = DateTime.Now;
		DateTime prevAnswer = DateTime.Now;

		/// <summary>
		/// The timestamp is updated before the switch, so an unsupported model also restarts the
		/// window.
		/// </summary>
		public override void Hangup()
		{
			if(DateTime.Now.Subtract(prevHangup).CompareTo(PhoneManager.releaseDelay) < 0) {
				return;
			}
			prevHangup = DateTime.Now;

			// Within the first family the two model groups use opposite soft keys: the first two
			// enum models hang up with softkey1 and answer with softkey2, and the others do the
			// reverse.
			switch(type)
			{
				// Polycom
				case PhoneType.Polycom_IP331:
				case PhoneType.Polycom_IP335:
					SendRequest( "<PolycomIPPhone><Data priority='Critical'>" +
								"key:softkey1" +
								"</Data></PolycomIPPhone>" );
					break;
				case PhoneType.Polycom_IP550: 
				case PhoneType.Polycom_IP560:
				case PhoneType.Polycom_IP650:
				case PhoneType.Polycom_IP6000:
				case PhoneType.Polycom_IP7000:
				case PhoneType.Polycom_VVX300:
				case PhoneType.Polycom_VVX410:
				case PhoneType.Polycom_VVX500:
				case PhoneType.Polycom_VVX600:
				case PhoneType.Polycom:
					SendRequest( "<PolycomIPPhone><Data priority='Critical'>" +
								"key:softkey2" +
								"</Data></PolycomIPPhone>" );
				break;

				// Cisco
				case PhoneType.Cisco_SPA303:
				case PhoneType.Cisco_SPA504:
				case PhoneType.Cisco_SPA525:
				case PhoneType.Cisco:
					SendRequest( "XML=<CiscoIPPhoneExecute>" +
								"<ExecuteItem Priority=\"0\" " +
								"URL=\"Key:Soft2\"/></CiscoIPPhoneExecute>" );
				break;
				
				// Yealink
				case PhoneType.Yealink_T40P :
				case PhoneType.Yealink_T41P :
				case PhoneType.Yealink_T42G :
				case PhoneType.Yealink_T46G :
				case PhoneType.Yealink_T48G :
				case PhoneType.Yealink :
					SendRequest( "xml=<YealinkIPPhoneExecute>" +
								 "<ExecuteItem URI=\"Key:HOTKEY4\"/></YealinkIPPhoneExecute>" );
				break;

				default:
						fireOperationResponse(false, "\nYour phone model does not support click-to-call.\nPlease contact your administrator.");
				break;
			}
		}

		public override void Answer()
		{
			if(DateTime.Now.Subtract(prevAnswer).CompareTo(PhoneManager.answerDelay) < 0) {
				return;
			}
			prevAnswer = DateTime.Now;

			switch(type)
			{
				// Polycom
				case PhoneType.Polycom_IP331:
				case PhoneType.Polycom_IP335:
					SendRequest( "<PolycomIPPhone><Data priority='Critical'>" +
								"key:softkey2" +
								"</Data></PolycomIPPhone>" );
				break;
				case PhoneType.Polycom_IP550: 
				case PhoneType.Polycom_IP560:
				case PhoneType.Polycom_IP650:
				case PhoneType.Polycom_IP6000:
				case PhoneType.Polycom_IP7000:
				case PhoneType.Polycom_VVX300:
				case PhoneType.Polycom_VVX410:
				case PhoneType.Polycom_VVX500:
				case PhoneType.Polycom_VVX600:
				case PhoneType.Polycom:
					SendRequest( "<PolycomIPPhone><Data priority='Critical'>" +
								"key:softkey1" +
								"</Data></PolycomIPPhone>" );
				break;

				// Cisco
				case PhoneType.Cisco_SPA303:
				case PhoneType.Cisco_SPA504:
				case PhoneType.Cisco_SPA525:
				case PhoneType.Cisco:
					SendRequest( "XML=<CiscoIPPhoneExecute>" +
								"<ExecuteItem Priority=\"0\" " +
								"URL=\"Key:Soft1\"/></CiscoIPPhoneExecute>" );
				break;
				
				// Yealink
				case PhoneType.Yealink_T40P :
				case PhoneType.Yealink_T41P :
				case PhoneType.Yealink_T42G :
				case PhoneType.Yealink_T46G :
				case PhoneType.Yealink_T48G :
				case PhoneType.Yealink :
					SendRequest( "xml=<YealinkIPPhoneExecute>" +
								 "<ExecuteItem URI=\"Key:HOTKEY1\"/></YealinkIPPhoneExecute>");
				break;

				default:
						fireOperationResponse(false, "\nYour phone model does not support click-to-call.\nPlease contact your administrator.");
				break;
			}
		}

		/// <summary>
		/// Aborting makes each pending request's callback post a failure. That failure clears
		/// requestsQueue, so queued steps are never sent.
		/// </summary>
		public override void Dispose()
		{
			logger.Trace("Disposing...");

			lock(this) {
				foreach(RequestState state in requests) {
					try {
						state.Request.Abort();
					} catch(Exception e) {
						logger.WarnException("Exception aborting request to phone on dispose", e);
					}
				}
			}

			logger.Debug("Disposed");
		}

		private static NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();

		/// <summary>
		/// Prepended to the name on transfers before it reaches OnPlacingCall.
		/// </summary>
		public static string TransferPrefix = "Transfer to: ";

		/// <summary>
		/// Compiled once, when the type is initialized. An invalid pattern in settings surfaces as
		/// a TypeInitializationException on first use of PhoneManager.
		/// </summary>
		static Regex regexDaDFindSequence = new Regex( SettingsContainer.GetSetting( SettingType.DaDFindSequenceRegex ) );

		// static
		static public bool DaDParseDroppedObject(object dataObjOrString, out string totalText, out string singleNumber, out string singleName, out string firstLine)
		{
			totalText = "";
			singleNumber = "";
			singleName = "";
			firstLine = "";

			object simpleString;

			// Prefers the Unicode text format and falls back to the System.string format name. Any
			// other object type yields null and leaves every output empty.
			var dataObj = dataObjOrString as IDataObject;
			if( dataObjOrString is IDataObject ) {
				if( dataObj.GetDataPresent("UnicodeText") ) {
					simpleString = dataObj.GetData("UnicodeText", true);
				} else {
					simpleString = dataObj.GetData("System.string", true);
				}
			} else {
				simpleString = dataObjOrString as String;
			}

			if(simpleString != null) {

				string simpleStringConverted = simpleString as String;

				// trim string
				simpleStringConverted = simpleStringConverted.Trim();
				string[] lines = simpleStringConverted.Split('\n');
				if(lines.Length > 0) {
					string firstLineT = lines[0].Trim();
					// The preview is at most 20 characters. For example, a 30-character first line
					// keeps its first 20, trimmed.
					firstLine = firstLineT.Substring(0, Math.Min(20, firstLineT.Length));
					firstLine = firstLine.Trim();
				}

				// irregular behaviors
				if(dataObj != null && dataObj.GetFormats().Contains("MsOffice 8.0 Recipient")) {
					// Outlook "My Contacts", "By Name"
					int pos = lines[0].LastIndexOf('<');
					// The name is the text before the last '<', so "A B <x@y>" gives "A B " with
					// its trailing space. Without a '<' the whole line is used. totalText stays
					// empty on this branch, so no numbers are searched.
					if(pos == -1) {
						singleName = lines[0];
					} else {
						singleName = lines[0].Substring(0, pos);
					}
				} else if( lines[0].StartsWith("Full Name: ") ) {
					// Outlook Contacts
					totalText = simpleStringConverted;
					// This branch keeps the full text, so numbers are still searched while the
					// name comes from the first line.
					singleName = lines[0].Replace("Full Name: ", "");
				} else if(dataObj != null && dataObj.GetDataPresent("Csv") && lines.Length == 2 && (lines[0].StartsWith("From\t") || lines[0].StartsWith("To\t"))) {
					// Outlook E-mail
					singleName = lines[1].Split('\t')[0];
				} else {
					// normal handling
					totalText = simpleStringConverted;
				} // :END normal handling
			}
				
			// find sequences in totalText

			string afterText = "";
			// An empty totalText produces no matches and an empty result.
			string[] allNumbers = DaDParseDroppedText(totalText, out afterText);

			// single number or sequence
			if(allNumbers.Length == 1) {
				// With exactly one number, any name found above is kept alongside it.
				singleNumber = allNumbers[0];
				totalText = afterText;
				return true;
			} else {
				// With several numbers, no single name applies to them.
				if( allNumbers.Length != 0 )
					singleName = ""; // don't make link single number in object - it won't be accessed before drop

				totalText = afterText;

				// no handling done? think over it
				if(allNumbers.Length == 0 && String.IsNullOrWhiteSpace(singleName)) {
					return false;
				}
				return true;
			}
		}

		/// <summary>
		/// Tab-separated text is pivoted first: the first line is the header, and each later row
		/// becomes one line per header column, holding the header cell and the matching value.
		/// Example: "Name\tPhone\nAnn\t123" becomes the lines "Name … Ann" and "Phone … 123". Line
		/// breaks then become &lt;br/&gt;, and each match of the find pattern that normalizes is
		/// wrapped in a link. Normalized numbers are returned in the order found.
		/// </summary>
		static private string[] DaDParseDroppedText(string simpleString, out string parsedText)
		{
			int matchesCount = 0;
			List<string> numbers = new List<string>();

			string text = simpleString;

			// process tabulations
			if(text.IndexOf("\t") != -1) {
				// convert to array
				string[] lines = text.Split('\n');

				List<List<string>> rows = new List<List<string>>();
				int maxLength = 0;

				for(int i = 0; i < lines.Length; i++) {
					List<string> element = new List<string>();
					rows.Add(element);

					string[] column = lines[i].Split('\t');

					element.AddRange(column);

					if(maxLength < column.Length) {
						maxLength = column.Length;
					}
				}

				List<List<string>> sourceRows = rows;

				// apply one combination (no adaptive algorithms)
				rows = new List<List<string>>();
				// The header's cell count sets how many pairs each row produces. Row cells beyond
				// it are dropped, and missing cells become a single space.
				string[] header = sourceRows[0].ToArray();
				sourceRows.RemoveAt(0);

				foreach(List<string> row in sourceRows) {

					for(int j = 0; j < header.Length; j++) {
						List<string> next = new List<string>();
						rows.Add(next);

						next.Add(header[j]);

						if(j < row.Count) {
							next.Add(row[j]);
						} else {
							next.Add(" ");
						}
					}
				}

				// create appropriate string
				text = "";
				int maxWidth = 0;
				foreach(List<string> result in rows) {

					string line = "";
					int width = 0;

					for(int j = 0; j < result.Count; j++) {

						string cell = result[j];
						// Cells longer than 24 characters become 21 characters plus "...", exactly
						// 24. A 30-character cell keeps its first 21.
						if(cell.Length > 24) {
							cell = cell.Substring(0, 21) + "...";
						}
						width = cell.Length+1;

						line += cell;
						if(j < result.Count-1) {
							line += "&nbsp;";
							// Pads with &nbsp; to 24 characters so the columns line up in HTML,
							// where ordinary spaces would collapse.
							for(int k = cell.Length; k < 24; k++) {
								line += "&nbsp;";
								width++;
							}
						}
					}

					maxWidth = Math.Max(maxWidth, width);
					text += line + "\n";
				}
			} // :END process tabulations
			
			// CRLF is replaced before LF, so each line break turns into exactly one <br/>.
			text = text.Replace("\r\n", "<br/>");
			text = text.Replace("\n", "<br/>");
			// Matches that normalize to empty are left unchanged and are not counted.
			parsedText = regexDaDFindSequence.Replace( text, (Match match) => {
				string sourceString = match.ToString();
				string convertedString = DaDNormalizePhoneNoException(sourceString);
				if( !String.IsNullOrWhiteSpace(convertedString) ) {
					matchesCount++;
					numbers.Add(convertedString);
					string displayString = DisplayPhoneNoException(convertedString);
					if(String.IsNullOrWhiteSpace(displayString)) displayString = convertedString;
					// The href carries the normalized number after a fixed prefix. The visible
					// text comes from the display rules and falls back to the normalized number
					// only when that result is blank.
					return "<a href=\"Click to Call: " + convertedString + "\">" + displayString + "</a>";
				} else {
					return sourceString;
				}
			});

			return numbers.ToArray();
		}
	}
}
