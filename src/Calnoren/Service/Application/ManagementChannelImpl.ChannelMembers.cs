using System;
using System.Diagnostics;
using System.IO.Compression;
using System.Linq;
using System.ServiceModel;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Foundation.Common;
using Foundation.Common.Configuration;
using Foundation.Common.Converter;
using Foundation.Common.Data;
using Foundation.Common.IO;
using Foundation.Common.Logging;
using Foundation.Common.Networking;
using Foundation.Common.Publishing;
using Foundation.Common.Rpc;
using Foundation.Common.Rpc.Subscription;
using Foundation.Common.Serialization;
using Foundation.Common.Services;
using Foundation.Common.Threading;
using Foundation.Premium;
using Calnoren.Common.Rpc;
using Calnoren.Common.Support.Review;
using Calnoren.Common.Wcf;
using Calnoren.Service.Common;
using Calnoren.Service.Configuration;
using Calnoren.Service.Management;
using NLog;

namespace Calnoren.Service.Application
{
	/// <summary>
	/// Implements <see cref="IManagementChannel"/> service contract as a WCF service.
	/// </summary>
	public partial class ManagementChannelImpl : IManagementChannel
	{
		#region IManagementChannel Members

		/// <summary>
		///  Submits a client's vote up/down against an article.
		/// </summary>
		/// <param name="vote">The vote to submit. Cannot be null.</param>
		/// <returns>An object encapsulating details of the recorded vote.</returns>
		public async Task<Calnoren.Common.Support.Zendesk.Vote> CreateVote( Calnoren.Common.Support.Zendesk.Vote vote )
		{
			return await await Task.Factory.StartNew(
				() =>
				{
					// StartNew is given a lambda that returns a Task, so the outer task yields a
					// Task<Vote>; it is awaited twice, to the vote itself. The vote call starts on
					// the thread pool.
					return _helpService.VoteAsync( vote );
				} );
		}

		/// <summary>
		///  Submits a client review.
		/// </summary>
		/// <param name="review">Constructed <see cref="SubmitReviewRequest"/>. Cannot be null.</param>
		/// <returns>An object encapsulating rating validation details.</returns>
		public async Task<Calnoren.Common.Support.Review.SubmitReviewResponse> SubmitRating(
			Calnoren.Common.Support.Review.Review review
			)
		{
			return await await Task.Factory.StartNew(
				() =>
				{
					return _reviewService.SubmitReview( review );
				}
				);
		}

		/// <summary>
		/// Create a Support ticket request.
		/// </summary>
		/// <param name="ticketRequest">The details of the ticket request.</param>
		/// <returns>A recognition that the ticket has been received.</returns>
		public async Task<Calnoren.Common.Support.Zendesk.TicketRequest> CreateTicketRequest(
			Calnoren.Common.Support.Zendesk.TicketRequest ticketRequest
			)
		{
			return await await Task.Factory.StartNew(
				() =>
				{
					return _ticketService.CreateSupportTicketRequest( ticketRequest );
				}
			);
		}

		/// <summary>
		/// Submit a comment against an article.
		/// </summary>
		/// <param name="articleComment">The article comment details.</param>
		/// <returns>A recognition that the article comment has been received.</returns>
		public Task<Calnoren.Common.Support.Zendesk.ArticleComment> CreateComment( Calnoren.Common.Support.Zendesk.ArticleComment articleComment )
		{
			throw CreateFaultException( "CreateComment", "Not implemented for this platform." );
		}

		/// <summary>
		/// Returns all at least partially available virtual locations.
		/// </summary>
		public async Task<string[]> GetAvailableVirtualLocations()
		{
			return await Task.Factory.StartNew(
				() =>
				{

					KeyedValueMetadata metadata;

					// When the selector carries a list under VirtualLocationListMetadataKey that
					// list is returned; otherwise the result is a one-element array holding the
					// current location, so callers never receive an empty array from this branch.
					return _virtualLocation.TryGetMetadata( VirtualLocationSelector.VirtualLocationListMetadataKey, out metadata )
												? metadata.ToCollectionList()
												: new[] { _virtualLocation.Value };
				}
				);
		}

		/// <summary>
		/// Gets the current virtual location.
		/// </summary>
		public Task<string> GetVirtualLocation()
		{
			return Task.FromResult( _virtualLocation.Value );
		}

		/// <summary>
		/// Immediately sets new location and leaves optimal location in the next attempt to connect.
		/// </summary>
		public Task PreselectVirtualLocation( string location )
		{
			// Only the field is stored here; the virtual location itself is not changed until
			// SetVirtualLocation is called with null.
			_preselectedVirtualLocation = location;

			return TaskServices.CompletedTask;
		}

		/// <summary>
		/// Subscribes to management events.
		/// </summary>
		public void SubscribeToEvents()
		{
			try
			{
				// GetCallbackChannel needs an operation context, so this works only while a duplex
				// client call is in progress; outside one, OperationContext.Current is null and
				// the failure reaches the catch below.
				IManagementEvents channel = OperationContext.Current.GetCallbackChannel<IManagementEvents>();

				AddCallbackChannel( channel );
			}
			catch( Exception ex )
			{
				Logger.Error(
					ex,
					"Could not subscribe to management events: {0}.",
					"NHFASCHKBGPIMAHNACJLFPAJAKKLGDHCKJES"
				);
				// The innermost exception's message is sent to the client as the fault reason, so
				// the detail a caller sees comes from the root cause rather than from any wrapper.
				String reason = ex.GetBaseException().Message;
				throw CreateFaultException( "NHFASCHKBGPIMAHNACJLFPAJAKKLGDHCKJES", reason );
			}
		}

		/// <summary>
		/// Unsubscribes from management events.
		/// </summary>
		public void UnsubscribeFromEvents()
		{
			try
			{
				// The callback channel of the calling session is looked up again, so the channel
				// removed is the one that session added.
				IManagementEvents channel = OperationContext.Current.GetCallbackChannel<IManagementEvents>();

				RemoveCallbackChannel( channel );
			}
			catch( Exception ex )
			{
				// The log text and fault code are the same ones the subscribe path uses, so a
				// failure here cannot be told apart from a subscribe failure by message or code.
				Logger.Error(
					ex,
					"Could not subscribe to management events: {0}.",
					"NHFASCHKBGPIMAHNACJLFPAJAKKLGDHCKJES"
				);
				String reason = ex.GetBaseException().Message;
				throw CreateFaultException( "NHFASCHKBGPIMAHNACJLFPAJAKKLGDHCKJES", reason );
			}
		}

		/// <summary>
		/// Checks availability of the service host.
		/// </summary>
		public Task<bool> CheckHeartbeat( bool communicationLayerOnly )
		{
			try
			{
				// The host never checks anything beyond replying; true means only that the call
				// arrived, and asking for more than the communication layer always yields false.
				return communicationLayerOnly
							? TaskServices.TrueTask
							: TaskServices.FalseTask;

			}
			catch( Exception ex )
			{
				Logger.Error(
					ex,
					"Inside heartbeat function : {0}.",
					"GLAFNDAMCMJLCOBNPDBIGLGOEMBCBCCFBDBK"
				);
				String reason = ex.GetBaseException().Message;
				throw CreateFaultException( "GLAFNDAMCMJLCOBNPDBIGLGOEMBCBCCFBDBK", reason );
			}
		}

		/// <summary>
		/// Returns the latest update status.
		/// </summary>
		public Task<ApplicationUpdateStatus> GetUpdateStatus()
		{
			try
			{
				return Task.FromResult(
					new ApplicationUpdateStatus
					{
						IsAvailable = _updateService.IsUpdateAvailable.Value,
					}
				);
			}
			catch( Exception ex )
			{
				Logger.Error(
					ex,
					"Exception while getting the Update Status : {0}.",
					"DJKELKBNLKGMLJOENOGNFHJDMNLNIENGMGBN"
				);
				String reason = ex.GetBaseException().Message;
				throw CreateFaultException( "DJKELKBNLKGMLJOENOGNFHJDMNLNIENGMGBN", reason );
			}
		}

		/// <summary>
		/// Returns user traffic statistics.
		/// </summary>
		public async Task<UserTrafficStatistics[]> GetUserTrafficStatistics()
		{
			return await GetUserTraffics();
		}

		/// <summary>
		/// Stores the quick location.
		/// </summary>
		public async Task<bool> UpdateQuickLocations( string quickLocation )
		{
			return await Task.Factory.StartNew( () => { _quickLocations.Value = quickLocation; return true; } );
		}

		/// <summary>
		/// Returns the active adapter ssid.
		/// </summary>
		public async Task<string> GetActiveAdapterSSID()
		{
			return await Task.Factory.StartNew( () => String.Empty );
		}

		/// <summary>
		/// Returns current state of First Run logic.
		/// </summary>
		public async Task<FirstRunState> GetFirstRunState()
		{
			return await Task.Factory.StartNew(
				() =>
				{
					// A first install, else the first run after an update, else a normal run; the
					// reply lists no required actions.
					return new FirstRunState
					{
						FirstRunFlag = FirstRunService.IsFirstInstall ? FirstRunFlag.AppRunStateFirst
							: FirstRunService.IsFirstUpdate ? FirstRunFlag.AppRunStateUpdate : FirstRunFlag.AppRunStateNormal,
						RequiredActions = null,
						IsCompleted = !FirstRunService.IsFirstRun,
					};
				} );
		}

		/// <summary>
		/// Retrieves the quick locations from advice.
		/// </summary>
		public async Task<string[]> GetQuickLocations()
		{
			return await Task.Factory.StartNew(
				() =>
				{
					// One entry, the stored quick location (an empty string before any update).
					return new[] { _quickLocations.Value };
				}
			);
		}

		/// <summary>
		/// Checks to see if the service needs to be updated or not.
		/// </summary>
		public async Task<bool> Update()
		{
			await _updateService.CheckForUpdatesAsync();
			return _updateService.IsUpdateAvailable.Value;
		}

		/// <summary>
		/// Pauses the Ad Rotation.
		/// </summary>
		public async Task PauseAdvertisements()
		{
			await Task.Factory.StartNew(
				() =>
				{
				}
			);
		}

		/// <summary>
		/// Resumes the Ad Rotation.
		/// </summary>
		public async Task ResumeAdvertisements()
		{
			await Task.Factory.StartNew(
				() =>
				{
				}
				);
		}

		/// <summary>
		/// Returns trialware status information.
		/// </summary>
		public async Task<TrialwareStatus> GetTrialwareStatus()
		{
			return await Task.Factory.StartNew(
				() => _subscriptionProvider.Value?.TrialwareStatus ?? new TrialwareStatus()
				);
		}

		/// <summary>
		/// Updates the SurveyMonkey status.
		/// </summary>
		public async Task<bool> UpdateSurveyMonkeyStatus()
		{
			return await Task.Factory.StartNew( () => { _wasSurveyMonkeyCompleted.Value = true; return true; } );
		}

		/// <summary>
		/// Gets the flag showing whether the GDPR privacy policy has been accepted.
		/// </summary>
		public Task<bool> GetGdprPolicyAccepted()
		{
			try
			{
				// The cast throws if the holder's value is not a boxed bool, and that exception is
				// turned into a fault below.
				return Task.FromResult( (bool)_gdprPolicyAcceptedHolder.Value );
			}
			catch( Exception ex )
			{
				Logger.Error( ex, "Exception while getting GDPR Policy Acceptance Flag: {0}.", "AAABBADEEAACBKQPPPQDDAODQDEBLEEEKDEKKPED" );
				String reason = ex.GetBaseException().Message;
				throw CreateFaultException( "AAABBADEEAACBKQPPPQDDAODQDEBLEEEKDEKKPED", reason );
			}
		}

		/// <summary>
		/// Updates the flag indicating whether the GDPR privacy policy has been accepted.
		/// </summary>
		public Task AcceptGdprPolicy( bool accept )
		{
			try
			{
				// Whatever the client passes is stored, so a false call withdraws consent that was
				// given earlier.
				_gdprPolicyAcceptedHolder.Value = accept;
				return TaskServices.CompletedTask;
			}
			catch( Exception ex )
			{
				Logger.Error( ex, "Exception while updating GDPR Policy Acceptance Flag: {0}.", "BBMFPKNHLFAHFEIFGABCABPKHLKMPLBHPCBNIK" );
				String reason = ex.GetBaseException().Message;
				throw CreateFaultException( "BBMFPKNHLFAHFEIFGABCABPKHLKMPLBHPCBNIK", reason );
			}
		}

		/// <summary>
		/// Gets the latest pending upsell request, if any.
		/// </summary>
		public Task<UpsellRequest> GetUpsellRequest()
		{
			try
			{
				// The request may be null when nothing is pending; null is logged and returned to
				// the client as is.
				UpsellRequest request = _upsellRequestsManager.TryGetRequest();

				Logger.Trace( "{0}: {1}.", "AMEPPFFAEAGKHHCFACGECAGJJCBMJKJAFCFE", request );

				return Task.FromResult( request );
			}
			catch( Exception ex )
			{
				Logger.Error( ex, "Error while retrieving upsell request: {0}.", "DAAHCPPGEAEEFBACNDDHOGJMCADGADGCCLJM" );
				String reason = ex.GetBaseException().Message;
				throw CreateFaultException( "DAAHCPPGEAEEFBACNDDHOGJMCADGADGCCLJM", reason );
			}
		}

		/// <summary>
		/// Confirms the specified upsell request.
		/// </summary>
		public Task ConfirmUpsellRequest( UpsellRequest request )
		{
			// This is logged before the try block so the request shows in the trace even when
			// confirmation fails.
			Logger.Trace( "{0}: {1}.", "CEMPACMHAGHODAHOBHGEMNGAAIHFKEFPHKHM", request );

			try
			{
				_upsellRequestsManager.ConfirmRequest( request );

				return TaskServices.CompletedTask;
			}
			catch( Exception ex )
			{
				// The fault code is the same one the retrieval path uses, so a failure to confirm
				// and a failure to retrieve produce the same code.
				Logger.Error( ex, "Error while confirming upsell request: {0}.", "DAAHCPPGEAEEFBACNDDHOGJMCADGADGCCLJM" );
				String reason = ex.GetBaseException().Message;
				throw CreateFaultException( "DAAHCPPGEAEEFBACNDDHOGJMCADGADGCCLJM", reason );
			}
		}

		/// <summary>
		/// Returns current subscription configuration.
		/// </summary>
		public async Task<SubscriptionConfiguration> QuerySubscriptionConfiguration( bool invalidate )
		{
			return await GetSubscriptionConfiguration( invalidate );
		}

		/// <summary>
		/// Queries service state by KeyValueMetadata.
		/// </summary>
		public KeyedValueMetadata[] QueryServiceState( Guid[] keys )
		{
			// Keys without virtual-location metadata get the registered service state, so the result
			// lines up with the keys.
			return SafeInvoke(
				() => keys
							.Select(
								key =>
								{
									KeyedValueMetadata metadata;

									return _virtualLocation.TryGetMetadata( key, out metadata )
													? metadata
													: GetServiceStateMetadata( new[] { key } )[0];
								}
							)
							.ToArray(),
				"JFECBALGGKKHBJNKDAJLCCJEOOCE"
			);
		}

		#endregion

		#region Private Methods

		/// <summary>
		/// Handles Virtual Location changed Event.
		/// </summary>
		private void HandleVirtualLocationChanged( object sender, ValueEventArgs<String> args )
		{
			// The new location is forwarded to the event broadcaster unchanged, which is how a
			// change made through SetVirtualLocation reaches the clients that subscribed.
			_eventsBroadcaster.OnVirtualLocationChanged( args.Value );
		}

		internal IFirstRunService FirstRunService
		{
			get
			{
				return _firstRunService;
			}
		}

		#endregion
	}
}
