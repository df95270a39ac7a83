/*
 * Exposes the management channel's help-center, review, traffic-statistics and virtual-location
 * operations, each passing the work to a service held in a field. Most calls run through
 * SafeInvokeAsync, while GetVirtualLocations catches failures itself and falls back to the default
 * location code. SetVirtualLocation updates the shared _virtualLocation value and reconnects only
 * when that value changes and the VPN is not disconnected.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.ServiceModel;
using System.Threading.Tasks;
using Foundation.Common;
using Foundation.Common.Rpc;
using Foundation.Common.Threading;
using Foundation.Vpn;
using Foundation.Vpn.Common;
using Calnoren.Common;
using Calnoren.Common.Rpc;
using Calnoren.Common.Support.Review;
using Calnoren.Common.Support.Zendesk;
using Calnoren.Common.Wcf;
using Calnoren.Service.Helpers;
using NLog;
using TimeZoneConverter;

// ReSharper disable once CheckNamespace
namespace Calnoren.Service.Application
{
	public partial class ManagementChannelImpl : IManagementChannel, IAsyncDisposable, IDisposable
	{
		public async Task<SubmitReviewResponse> SubmitReview(Review review)
		{
			return await SafeInvokeAsync(async () =>
			{
				var response = await _reviewService.SubmitReview(review);
				return new SubmitReviewResponse() { Id = response.Id };
			});
		}

		public async Task<Article[]> GetArticles(long sectionId, string locale)
		{
			return await SafeInvokeAsync(async () => (await this._helpService.GetArticlesBy(sectionId, locale)).ToArray());
		}

		public async Task<Foundation.Common.Rpc.UserTrafficStatistics[]> GetUserTraffics()
		{
			// The bandwidth query is synchronous, so Task.FromResult wraps it for SafeInvokeAsync;
			// ElapsedTime is carried over as TimeConsumed.
			return await SafeInvokeAsync(() => Task.FromResult(_bandwidthService.GetAllUsersTraffic().Select(s => new Foundation.Common.Rpc.UserTrafficStatistics { DeviceKey = s.DeviceKey, Traffic = s.Traffic, TimeConsumed = s.ElapsedTime }).ToArray()));
		}

		public async Task<Section[]> GetAllSections(string locale)
		{
			return await SafeInvokeAsync(async () => await _helpService.GetAllSections(locale));
		}


		public async Task<Vote> GetVote(Vote vote)
		{
			return await SafeInvokeAsync(async () =>
			{
				try
				{
					// The vote result is read before the vote call, and the same vote instance
					// comes back with Result filled in.
					vote.Result = await this._helpService.GetVoteResult(vote.ArticleId, vote.Locale);
					await _helpService.GetVote(MapTo(vote));

					return vote;
				}
				catch (Exception e)
				{
					// Logs here and rethrows, so SafeInvokeAsync still receives the exception.
					Logger.Error(e, "GetVote failed");
					throw;
				}
			});
		}

		public async Task<TicketRequest> SubmitRequest(TicketRequest ticketRequest)
		{
			return await SafeInvokeAsync(() => this._helpService.CreateRequest(ticketRequest));
		}

		public async Task<string[]> GetVirtualLocations()
		{
			try
			{
				// Each location adds its code and then its display name, so two locations give a
				// flat array of four entries alternating code and name.
				return (await this._serviceDiscoverer.QueryVirtualLocations()).SelectMany(location => new[] { location.Code, location.DisplayName }).ToArray();
			}
			catch (Exception e)
			{
				Logger.Error(e, "Unable to get list of virtual locations.");

				// Return default location, always.
				return new[] { VpnLocation.Default.Code };
			}
		}

		public async Task SetVirtualLocation(string location)
		{
			await SafeInvokeAsync(async () =>
			{
				// A null location takes the preselected one, else keeps the current one.
				location = location ?? _preselectedVirtualLocation ?? _virtualLocation.Value;

				// The comparison ignores case, so changing "us" to "US" counts as no change and
				// skips the reconnect.
				if (string.Equals(_virtualLocation.Value, location, StringComparison.OrdinalIgnoreCase))
				{
					return;
				}

				// Stored before the disconnected check, so the choice is kept even when no
				// reconnect happens.
				_virtualLocation.Value = location;

				if (_vpnConnectionService.IsDisconnected())
				{
					return;
				}

				await InternalConnectTo(_protocol.Value, location, "virtual location changed");
			});
		}
	}
}
