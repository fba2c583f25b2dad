using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using UnityEngine;

namespace Njord.Core
{
	/// <summary>
	/// A first boat, to a sailor who has never had one.
	///
	/// The client asks the server, sending where it stands, where the hull should be launched and which way
	/// it should face. The server decides and answers with either a grant or a refusal.
	///
	/// ONE PER PERSON, keyed by Player.GetPlayerID(). The grants are kept in <c>njord_grants.tsv</c>.
	///
	/// THE SHIP is <c>Vendor_FirstBoat_Hull</c>, default "Raft". It must be a hull this world knows.
	///
	/// IT IS YOURS. The hull is named "&lt;your name&gt;'s Pride" and launched at the slipway.
	/// </summary>
	public static class NjordFirstBoat
	{
		public const string RpcRequest = "Njord_FirstBoatRequest";
		public const string RpcGrant = "Njord_FirstBoatGrant";
		/// <summary>
		/// The response carried back when the server will not grant one. The text goes through
		/// <see cref="NjordText.FromWire"/>.
		/// </summary>
		public const string RpcDeny = "Njord_FirstBoatDeny";

		/// <summary>
		/// The RPC payload layout. Readers that see another version ignore the package; the server
		/// still refuses such a request, so the requester is not left waiting.
		/// </summary>
		public const int WireVersion = 1;

		public const string LedgerFileName = "njord_grants.tsv";

		/// <summary>Server-side only: who has already had theirs. Keyed by player ID.</summary>
		private static readonly Dictionary<long, string> Granted = new Dictionary<long, string>();
		private static bool _loaded;
		private static bool _rpcRegistered;

		/// <summary>
		/// Client-side: the stand, launch point and facing sent with the last request, remembered until
		/// the server answers. If the server's launch position is far from where the player asked, these
		/// are used instead.
		/// </summary>
		private static Vector3 _lastRequestedStand;
		private static Vector3 _lastRequestedLaunch;
		private static Vector3 _lastRequestedFacing;

		/// <summary>
		/// True from the moment a request leaves until its answer comes back. A second request is not
		/// sent while one is in flight.
		/// </summary>
		public static bool RequestPending { get; private set; }

		/// <summary>
		/// Requires the vendor and the first-boat setting.
		/// </summary>
		public static bool Enabled
		{
			get
			{
				return NjordHarbour.VendorEnabled
				       && NjordConfig.Vendor_FirstBoat_Enable != null
				       && NjordConfig.Vendor_FirstBoat_Enable.Value;
			}
		}

		/// <summary>Where the ledger lives: in the export folder.</summary>
		internal static string LedgerPath { get { return Path.Combine(NjordAltetecExport.Folder, LedgerFileName); } }

		/// <summary>
		/// Register the grant RPCs. Call once at plugin Awake.
		/// </summary>
		public static void RegisterRpc()
		{
			if (_rpcRegistered || ZRoutedRpc.instance == null)
			{
				return;
			}

			try
			{
				ZRoutedRpc.instance.Register<ZPackage>(RpcRequest, RPC_Request);
				ZRoutedRpc.instance.Register<ZPackage>(RpcGrant, RPC_Grant);
				ZRoutedRpc.instance.Register<ZPackage>(RpcDeny, RPC_Deny);
				_rpcRegistered = true;
			}
			catch (Exception ex)
			{
				NjordDebug.Warn("[FirstBoat] Could not register the grant RPCs: " + ex.Message);
			}
		}


		/// <summary>
		/// Drop everything about THIS world, so the next one starts from nothing. Statics keep their
		/// values across a return to the main menu, so the ledger, the pending flag and the RPC
		/// registration are reset here.
		/// </summary>
		public static void Shutdown()
		{
			_rpcRegistered = false;
			_loaded = false;
			RequestPending = false;
			_lastRequestedStand = Vector3.zero;
			_lastRequestedLaunch = Vector3.zero;
			_lastRequestedFacing = Vector3.zero;
			Granted.Clear();
		}

		/// <summary>
		/// Player side. Send the request to the server, and stop. The boat comes from <see cref="RPC_Grant"/>.
		/// </summary>
		public static void Request()
		{
			Request(null);
		}

		/// <summary>
		/// Player side. Send the request to the server, and stop. The boat comes from <see cref="RPC_Grant"/>.
		/// </summary>
		/// <param name="trader">The trader being asked. When given, the stand is his position; otherwise
		/// the player's.</param>
		public static void Request(Trader trader)
		{
			var me = Player.m_localPlayer;
			if (me == null || ZRoutedRpc.instance == null)
			{
				return;
			}

			// A request is already in the air (or its answer has not come back).
			if (RequestPending)
			{
				return;
			}

			try
			{
				// Where the wait stands: beside the trader if given, otherwise where the player is.
				Vector3 stand = trader != null
					? trader.transform.position
					: me.transform.position;

				// Where the hull is launched.
				Vector3 launch = NjordHarbourSite.LaunchPointNear(stand);

				// Facing from the stand toward the launch point.
				Vector3 facing = launch - stand;

				// Remembered for the client-side fallback in RPC_Grant.
				_lastRequestedStand = stand;
				_lastRequestedLaunch = launch;
				_lastRequestedFacing = facing;

				var pkg = new ZPackage();
				pkg.Write(WireVersion);
				pkg.Write(me.GetPlayerID());
				pkg.Write(me.GetPlayerName() ?? string.Empty);
				pkg.Write(stand);
				pkg.Write(launch);
				pkg.Write(facing);
				RequestPending = true;
				ZRoutedRpc.instance.InvokeRoutedRPC(RpcRequest, pkg);
			}
			catch (Exception ex)
			{
				RequestPending = false;
				NjordDebug.Warn("[FirstBoat] Could not ask for a hull: " + ex.Message);
			}
		}

		/// <summary>Client side: your hull has been granted; launch it.</summary>
		private static void RPC_Grant(long sender, ZPackage pkg)
		{
			// Only the server grants.
			if (!NjordCapsize.FromServer(sender))
			{
				return;
			}

			RequestPending = false;

			if (pkg == null)
			{
				return;
			}

			try
			{
				if (pkg.ReadInt() != WireVersion)
				{
					return;
				}

				string prefab = pkg.ReadString();
				Vector3 position = pkg.ReadVector3();
				Vector3 facing = pkg.ReadVector3();
				string name = pkg.ReadString();

				// A server position far from the Harbourmaster that was asked gives way to the slipway
				// remembered with the request.
				if (_lastRequestedLaunch.sqrMagnitude > 0.01f && _lastRequestedStand.sqrMagnitude > 0.01f)
				{
					float distance = Vector3.Distance(position, _lastRequestedStand);
					if (distance > 60.0f)
					{
						NjordDebug.Info(string.Format(
							"[FirstBoat] Server grant position {0} was {1:0}m away from the used Harbourmaster; redirecting launch to used slipway {2}.",
							position, distance, _lastRequestedLaunch));
						position = _lastRequestedLaunch;
						facing = _lastRequestedFacing;
					}
				}

				_lastRequestedStand = Vector3.zero;
				_lastRequestedLaunch = Vector3.zero;
				_lastRequestedFacing = Vector3.zero;

				Vector3 launch = NjordShipyard.ResolveLaunchPoint(position);

				Ship ship = NjordShipyard.SpawnHull(prefab, launch, facing);
				if (ship == null)
				{
					Tell(NjordText.L("njord_first_launch_failed"));
					return;
				}

				NjordShipName.Set(ship, name, false);
				Tell(NjordText.L("njord_first_yours", name));
				NjordDebug.Log(string.Format("[FirstBoat] {0} granted and launched at {1}.", name, launch));
			}
			catch (Exception ex)
			{
				NjordDebug.Warn("[FirstBoat] The grant could not be taken up: " + ex.Message);
			}
		}

		/// <summary>
		/// Requester-side refusal handler: shows why the request was refused.
		/// </summary>
		private static void RPC_Deny(long sender, ZPackage pkg)
		{
			RequestPending = false;

			if (pkg == null)
			{
				return;
			}

			try
			{
				if (pkg.ReadInt() != WireVersion)
				{
					return;
				}

				Tell(NjordText.FromWire(pkg.ReadString()));
			}
			catch
			{
			}
		}

		/// <summary>
		/// Shows a message in the centre of the screen and keeps it as the latest shipwright message.
		/// </summary>
		private static void Tell(string text)
		{
			if (string.IsNullOrEmpty(text))
			{
				return;
			}

			try
			{
				MessageHud.instance?.ShowMessage(MessageHud.MessageType.Center, text, 0, null, false, true);
			}
			catch
			{
			}

			NjordShipwrightMessage.Latest = text;
		}

		/// <summary>
		/// Server side: checks the request, records the grant in the ledger and sends the grant or the
		/// refusal back to the requester.
		/// </summary>
		private static void RPC_Request(long sender, ZPackage pkg)
		{
			if (ZNet.instance == null || !ZNet.instance.IsServer() || pkg == null)
			{
				return;
			}

			try
			{
				if (pkg.ReadInt() != WireVersion)
				{
					Deny(sender, NjordText.En("njord_first_launch_failed"));
					return;
				}

				long playerId = pkg.ReadLong();
				string playerName = pkg.ReadString();

				Vector3 launch = Vector3.zero;
				Vector3 facing = Vector3.forward;
				bool placed = false;
				if (pkg.Size() > pkg.GetPos())
				{
					try
					{
						Vector3 requestedStand = pkg.ReadVector3();
						Vector3 requestedLaunch = pkg.ReadVector3();
						Vector3 requestedFacing = pkg.ReadVector3();

						// The coordinates the requester sent decide where its boat appears.
						if (requestedStand.sqrMagnitude > 0.01f && requestedLaunch.sqrMagnitude > 0.01f)
						{
							launch = requestedLaunch;
							facing = requestedFacing;
							placed = true;
							NjordHarbour.RegisterKnownSite(requestedStand, requestedLaunch, "client");
						}
					}
					catch (Exception ex)
					{
						NjordDebug.Warn("[FirstBoat] Could not read requested harbour coords: " + ex.Message);
					}
				}

				if (!Enabled)
				{
					Deny(sender, NjordText.En("njord_wire_first_off"));
					return;
				}

				// The player named must be the one whose character the sending peer owns.
				if (playerId == 0L || NjordAuthorityEngine.ResolveControllerPeer(playerId) != sender)
				{
					Deny(sender, NjordText.En("njord_wire_first_who"));
					return;
				}

				LoadLedger();

				// An unreadable ledger would read as nobody having had a hull.
				if (!_loaded)
				{
					Deny(sender, NjordText.En("njord_first_launch_failed"));
					return;
				}

				if (Granted.ContainsKey(playerId))
				{
					Deny(sender, NjordText.En("njord_wire_first_had"));
					return;
				}

				string prefab = NjordConfig.Vendor_FirstBoat_Hull != null ? NjordConfig.Vendor_FirstBoat_Hull.Value : "Raft";

				// A typo in the .cfg must not hand a player something that is not a hull.
				if (!NjordShipyard.IsHull(prefab))
				{
					NjordDebug.Warn(
						"[FirstBoat] Vendor_FirstBoat_Hull is \"" + prefab + "\", which is not a hull in this world. " +
						"Nobody can be given one.");
					Deny(sender, NjordText.En("njord_wire_first_nothing"));
					return;
				}

				if (!placed)
				{
					if (!NjordHarbour.IsPlaced)
					{
						Deny(sender, NjordText.En("njord_wire_first_no_slipway"));
						return;
					}

					launch = NjordHarbour.Launch;
					facing = launch - NjordHarbour.Stand;
				}

				Granted[playerId] = NjordAltetecExport.CleanPrefab(prefab);
				SaveLedger(playerId, playerName, prefab);

				ZPackage reply = new ZPackage();
				reply.Write(WireVersion);
				reply.Write(prefab);
				reply.Write(launch);
				reply.Write(facing);
				reply.Write(BuildShipName(playerName));
				ZRoutedRpc.instance.InvokeRoutedRPC(sender, RpcGrant, reply);

				NjordDebug.Log(string.Format("[FirstBoat] {0} ({1}) granted a {2} at {3}.",
					playerName, playerId, prefab, launch));
			}
			catch (Exception ex)
			{
				NjordDebug.Warn("[FirstBoat] A request could not be answered: " + ex.Message);
				Deny(sender, NjordText.En("njord_first_launch_failed"));
			}
		}

		/// <summary>
		/// Sends the refusal reason to the requester, who shows it.
		/// </summary>
		private static void Deny(long peer, string reason)
		{
			try
			{
				var pkg = new ZPackage();
				pkg.Write(WireVersion);
				pkg.Write(reason ?? string.Empty);
				ZRoutedRpc.instance.InvokeRoutedRPC(peer, RpcDeny, pkg);
			}
			catch
			{
			}
		}

		/// <summary>
		/// "&lt;player&gt;'s Pride".
		/// </summary>
		/// <remarks>
		/// The whole name is kept to 24 characters, so the player's name is cut to fit beside "'s Pride".
		/// </remarks>
		public static string BuildShipName(string playerName)
		{
			string name = (playerName ?? string.Empty).Trim();
			if (name.Length == 0)
			{
				name = "Sailor";
			}

			int room = 24 - "'s Pride".Length;
			if (room < 1)
			{
				return "'s Pride".TrimStart('\'');
			}

			if (name.Length > room)
			{
				name = name.Substring(0, room).TrimEnd();
			}

			return name + "'s Pride";
		}

		private static void LoadLedger()
		{
			if (_loaded)
			{
				return;
			}

			_loaded = true;
			try
			{
				if (!File.Exists(LedgerPath))
				{
					return;
				}

				foreach (string line in File.ReadAllLines(LedgerPath))
				{
					string[] cols = line.Split('\t');
					if (cols.Length >= 3
						&& long.TryParse(cols[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out long id)
						&& id != 0L)
					{
						Granted[id] = cols[2];
					}
				}

				NjordDebug.Info(string.Format("[FirstBoat] {0} player(s) have already had their hull.", Granted.Count));
			}
			catch (Exception ex)
			{
				_loaded = false;
				NjordDebug.Warn("[FirstBoat] Could not read " + LedgerPath + ": " + ex.Message);
			}
		}

		private static void SaveLedger(long playerId, string playerName, string prefab)
		{
			try
			{
				Directory.CreateDirectory(NjordAltetecExport.Folder);
				var sb = new StringBuilder();
				sb.Append(playerId.ToString(CultureInfo.InvariantCulture)).Append('\t');
				sb.Append(Clean(playerName)).Append('\t');
				sb.Append(NjordAltetecExport.CleanPrefab(prefab)).Append('\t');
				sb.Append(DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture)).Append('\n');
				File.AppendAllText(LedgerPath, sb.ToString());
			}
			catch (Exception ex)
			{
				NjordDebug.Warn("[FirstBoat] Could not write " + LedgerPath + ": " + ex.Message);
			}
		}

		private static string Clean(string s)
		{
			if (string.IsNullOrEmpty(s))
			{
				return "unknown";
			}

			return s.Replace('\t', ' ').Replace('\n', ' ').Replace('\r', ' ').Trim();
		}

		/// <summary>
		/// Removes one player from the ledger so that they may be granted a first boat again.
		/// </summary>
		public static bool Revoke(long playerId)
		{
			LoadLedger();
			if (!Granted.Remove(playerId))
			{
				return false;
			}

			try
			{
				var kept = new List<string>();
				if (File.Exists(LedgerPath))
				{
					foreach (string line in File.ReadAllLines(LedgerPath))
					{
						string[] cols = line.Split('\t');
						if (cols.Length == 0
						    || !long.TryParse(cols[0], NumberStyles.Integer, CultureInfo.InvariantCulture,
						           out long id)
						    || id != playerId)
						{
							kept.Add(line);
						}
					}
				}

				File.WriteAllLines(LedgerPath, kept.ToArray());
				return true;
			}
			catch (Exception ex)
			{
				NjordDebug.Warn("[FirstBoat] Could not rewrite " + LedgerPath + ": " + ex.Message);
				return false;
			}
		}
	}
}
