/*
 * Lets a multiplayer host accept players in the middle of a run: it reopens the room only while a
 * generated level is running and the room cache has been prepared, then replays the level state to
 * each newcomer. Tick polls twice a second and opens or closes the room. LevelChanging resets the
 * per-level state. BeforeReload, called from the LoadLevel prefix below, clears cached room data
 * and re-buffers the level RPC, and only then sets the cacheClean flag that Tick requires.
 * PlayerEntered records late actors, and Registered starts one Welcome coroutine per actor once
 * its avatar appears.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using ExitGames.Client.Photon;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using Hashtable = ExitGames.Client.Photon.Hashtable;

namespace ChaosParty
{
	internal static class LateJoin
	{
		internal static bool Enabled => Plugin.LateJoinEnabled.Value;

		/// <summary>
		/// Counts actors recorded as late joiners this level who are still in the room, so players
		/// who left drop out. For example, 3 joined and 1 left gives 2. It gives 0 when nobody
		/// joined or there is no room.
		/// </summary>
		internal static int NotCountedYet
		{
			get
			{
				if (joinedThisLevel.Count == 0 || PhotonNetwork.CurrentRoom == null)
				{
					return 0;
				}
				return joinedThisLevel.Count(actor => PhotonNetwork.CurrentRoom.Players.ContainsKey(actor));
			}
		}

		private static bool InRun
		{
			get
			{
				RunManager run = RunManager.instance;
				// Needs a run manager with a current level, and the run must be in a level, the
				// shop or the lobby.
				return run != null && run.levelCurrent != null && (SemiFunc.RunIsLevel() || SemiFunc.RunIsShop() || SemiFunc.RunIsLobby());
			}
		}

		private static bool IsHostMP
		{
			get
			{
				return SemiFunc.IsMultiplayer() && PhotonNetwork.IsMasterClient && PhotonNetwork.CurrentRoom != null;
			}
		}

		internal static void Tick()
		{
			// Throttled on unscaled time, so the check keeps running at two per second even when
			// the time scale changes.
			if (Time.unscaledTime < nextTick)
			{
				return;
			}
			nextTick = Time.unscaledTime + 0.5f;
			if (!IsHostMP)
			{
				// A client that is not the host never owns the room's open state, so the flag is
				// dropped. A later host then starts from a closed assumption.
				openedByUs = false;
				return;
			}
			// cacheClean is set only by a successful BeforeReload for the current load, so a level
			// entered without that cleanup stays closed. The room also stays closed until the
			// level has generated and while the run is restarting.
			bool joinable = Enabled && cacheClean && InRun && LevelGenerator.Instance != null && LevelGenerator.Instance.Generated && !restarting(RunManager.instance);
			// Acts only on a change of state. A room that is open but was not opened here is never
			// closed by Tick.
			if (joinable && !openedByUs)
			{
				Open();
				return;
			}
			if (!joinable && openedByUs)
			{
				Close("not joinable right now");
			}
		}

		private static void Open()
		{
			// The flag is set first, so Tick sees the room as ours even if a later step logs or
			// throws.
			openedByUs = true;
			PhotonNetwork.SetRoomOpen(true);
			// Two routes are used. When the game manager's connectRandom flag is set, the Photon
			// room is made visible; otherwise the Steam lobby is unlocked.
			if (GameManager.instance != null && connectRandom(GameManager.instance))
			{
				PhotonNetwork.CurrentRoom.IsVisible = true;
			}
			else
			{
				SteamLobbyManager lobby = SteamLobbyManager.instance;
				if (lobby != null)
				{
					lobby.UnlockLobby(false);
				}
			}
			Plugin.Log.LogInfo("[LateJoin] Room open (" + RunManager.instance.levelCurrent?.name + ").");
		}

		private static void Close(string reason)
		{
			// The flag is cleared before the null-room check, so it resets even when there is no
			// room to close.
			openedByUs = false;
			Room currentRoom = PhotonNetwork.CurrentRoom;
			if (currentRoom == null)
			{
				return;
			}
			// Both routes are shut, whichever one Open used: the room is closed and hidden, and
			// the Steam lobby is locked.
			PhotonNetwork.SetRoomOpen(false);
			currentRoom.IsVisible = false;
			SteamLobbyManager lobby = SteamLobbyManager.instance;
			if (lobby != null)
			{
				lobby.LockLobby();
			}
			Plugin.Log.LogInfo("[LateJoin] Room closed (" + reason + ").");
		}

		internal static void LevelChanging()
		{
			_ = Runner.Instance;
			// Both flags reset, so Tick cannot reopen the room until BeforeReload has run again
			// for the next load.
			cacheClean = vanillaCleaned = false;
			// Clearing these means players present at a level change are treated as normal players
			// on the next level and are not welcomed again.
			joinedThisLevel.Clear();
			welcomed.Clear();
			if (openedByUs && IsHostMP)
			{
				Close("level change");
			}
			openedByUs = false;
		}

		internal static void BeforeReload()
		{
			// cacheClean is cleared before any check, so every early return below leaves late
			// joins off for this level.
			cacheClean = false;
			// The flag is read, then consumed, so a report from VanillaCleaned applies to one
			// reload only.
			bool alreadyCleaned = vanillaCleaned;
			vanillaCleaned = false;
			if (!Enabled || !IsHostMP || !InRun)
			{
				return;
			}
			// If the room is still open here, players could join during the reload, so the setup
			// is abandoned.
			if (PhotonNetwork.CurrentRoom.IsOpen)
			{
				Plugin.Log.LogWarning("[LateJoin] Room still open at level change, late joins off for this level.");
				return;
			}
			if (!persistentObjectsSupported())
			{
				Plugin.Log.LogWarning("[LateJoin] Room doesn't support cache cleanup, late joins off for this level.");
				return;
			}
			// The removal event is raised only when VanillaCleaned did not already report a
			// cleanup for this load.
			if (!alreadyCleaned)
			{
				Hashtable customEventContent = new Hashtable
				{
					{
						keyByteNine,
						false
					}
				};
				RaiseEventOptions raiseEventOptions = new RaiseEventOptions
				{
					CachingOption = EventCaching.RemoveFromRoomCache,
					Receivers = ReceiverGroup.MasterClient
				};
				// RaiseEvent returning false means the request was not sent, so cacheClean stays
				// false.
				if (!PhotonNetwork.RaiseEvent(0, customEventContent, raiseEventOptions, SendOptions.SendReliable))
				{
					Plugin.Log.LogWarning("[LateJoin] Cache cleanup failed, late joins off for this level.");
					return;
				}
			}
			RunManager run = RunManager.instance;
			RunManagerPUN pun = runManagerPUN(run);
			PhotonView photonView = (pun != null) ? punView(pun) : null;
			if (photonView == null)
			{
				Plugin.Log.LogWarning("[LateJoin] Level sync not found, late joins off for this level.");
				return;
			}
			// The level RPC is buffered to others with the current level name and levelsCompleted,
			// so a client that joins later receives it from the room buffer.
			photonView.RPC("UpdateLevelRPC", RpcTarget.OthersBuffered, run.levelCurrent.name, run.levelsCompleted, false);
			// This is reached only after every step succeeded; it is the sole place that enables
			// late joins.
			cacheClean = true;
		}

		/// <summary>
		/// Called from outside to mark that the cache was already cleaned for the coming reload;
		/// the next BeforeReload uses it and resets it.
		/// </summary>
		internal static void VanillaCleaned()
		{
			vanillaCleaned = true;
		}

		internal static void PlayerEntered(Player player)
		{
			if (player == null || !IsHostMP || !InRun)
			{
				return;
			}
			// The HashSet ignores an actor that joins twice in one level.
			joinedThisLevel.Add(player.ActorNumber);
			Plugin.Log.LogInfo("[LateJoin] " + player.NickName + " joined mid-run.");
		}

		internal static void Registered(PlayerAvatar avatar, bool known)
		{
			if (avatar == null || avatar.photonView == null || avatar.photonView.Owner == null)
			{
				return;
			}
			int actorNumber = avatar.photonView.Owner.ActorNumber;
			// Only recorded late joiners qualify, and welcomed.Add returns false on a repeat, so
			// an avatar that registers again does not trigger a second welcome.
			if (!joinedThisLevel.Contains(actorNumber) || !welcomed.Add(actorNumber))
			{
				return;
			}
			Runner.Run(Welcome(avatar.photonView.Owner, SemiFunc.PlayerGetSteamID(avatar), SemiFunc.PlayerGetName(avatar), known));
		}

		private static bool StillHere(Player player)
		{
			return IsHostMP && player != null && PhotonNetwork.CurrentRoom.Players.ContainsKey(player.ActorNumber);
		}

		/// <summary>
		/// Each sync step sits in its own try block, so one failure is logged without skipping the
		/// rest. The first pass runs at once. After a five second scaled-time wait, intro state is
		/// sent again (this also picks up avatars that finished their animation during the wait),
		/// followed by the level resync, the prop sync and an optional starter kit.
		/// </summary>
		private static IEnumerator Welcome(Player player, string steamID, string name, bool known)
		{
			try
			{
				SyncLayout(player);
			}
			catch (Exception e)
			{
				Plugin.Log.LogError($"[LateJoin] Layout sync failed: {e}");
			}
			try
			{
				SyncIntroDone(player);
			}
			catch (Exception e)
			{
				Plugin.Log.LogError($"[LateJoin] Intro sync failed: {e}");
			}
			PunManager pun = PunManager.instance;
			if (pun != null)
			{
				pun.SyncAllDictionaries();
			}
			Plugin.Log.LogInfo($"[LateJoin] Sent stats to {name} ({(known ? "in this save" : "new to this save")}).");
			yield return new WaitForSeconds(5f);
			// Stops if the player left or this client is no longer host during the wait.
			if (!StillHere(player))
			{
				yield break;
			}
			try
			{
				SyncIntroDone(player);
			}
			catch (Exception e)
			{
				Plugin.Log.LogError($"[LateJoin] Intro sync failed: {e}");
			}
			try
			{
				Resync(player);
			}
			catch (Exception e)
			{
				Plugin.Log.LogError($"[LateJoin] Level resync failed: {e}");
			}
			try
			{
				SyncProps(player);
			}
			catch (Exception e)
			{
				Plugin.Log.LogError($"[LateJoin] Prop sync failed: {e}");
			}
			if (!known && Plugin.StarterKitEnabled.Value)
			{
				// The Max with 1 keeps the divisor at least 1. Example: 7 levels completed and 2
				// per kit gives 3 picks. StarterKitMax 2 would cap that at 2, and a Max of 0 or
				// less gives no kit.
				int levelsPer = Mathf.Max(1, Plugin.StarterKitLevelsPer.Value);
				int kitSize = Mathf.Min(Plugin.StarterKitMax.Value, RunManager.instance.levelsCompleted / levelsPer);
				if (kitSize > 0)
				{
					yield return new WaitForSeconds(5f);
					if (StillHere(player))
					{
						// The avatar is looked up again by Steam ID after both waits; if none is
						// found, no kit is given.
						PlayerAvatar playerAvatar = SemiFunc.PlayerAvatarGetFromSteamID(steamID);
						if (playerAvatar != null)
						{
							Dictionary<string, int> kit = new Dictionary<string, int>();
							// Random picks can repeat and are merged into counts. Picks A, B, A
							// give A:2 and B:1; TryGetValue yields 0 for a key that is new.
							for (int i = 0; i < kitSize; i++)
							{
								string key = Upgrades.PickRandom();
								kit.TryGetValue(key, out int value);
								kit[key] = value + 1;
							}
							foreach (KeyValuePair<string, int> upgrade in kit)
							{
								Upgrades.Give(steamID, upgrade.Key, upgrade.Value);
							}
							Upgrades.Flash(playerAvatar);
							string kitText = string.Join(", ", from kv in kit
							select $"+{kv.Value} {Upgrades.Pretty(kv.Key)}");
							Announce.Truck("<b>" + name + "</b> joined. Starter kit: " + kitText, false);
							Plugin.Log.LogInfo("[LateJoin] Starter kit for " + name + ": " + kitText);
						}
					}
				}
			}
		}

		/// <summary>
		/// Reads the named Module fields in array order and appends "First" last. The result is
		/// used directly as RPC arguments, so the order must match the RPC's parameters. A normal
		/// module yields 5 values and a mega module yields 9.
		/// </summary>
		private static object[] Flags(Module module, string[] names)
		{
			object[] flags = new object[names.Length + 1];
			for (int i = 0; i < names.Length; i++)
			{
				flags[i] = AccessTools.Field(typeof(Module), names[i]).GetValue(module);
			}
			flags[names.Length] = AccessTools.Field(typeof(Module), "First").GetValue(module);
			return flags;
		}

		/// <summary>
		/// Sends each module's connection state, inactive modules included, only to the joiner. It
		/// then sends the valuable and cosmetic targets and the volume setup RPC.
		/// </summary>
		private static void SyncLayout(Player to)
		{
			int modules = 0;
			foreach (Module module in UnityEngine.Object.FindObjectsByType<Module>(FindObjectsInactive.Include, FindObjectsSortMode.None))
			{
				PhotonView photonView = modView(module);
				if (photonView != null)
				{
					if (module.type == Module.Type.Mega)
					{
						photonView.RPC("ModuleConnectionSetMegaRPC", to, Flags(module, megaSides));
					}
					else
					{
						photonView.RPC("ModuleConnectionSetRPC", to, Flags(module, normalSides));
					}
					modules++;
				}
			}
			ValuableDirector director = ValuableDirector.instance;
			PhotonView directorView = (director != null) ? director.GetComponent<PhotonView>() : null;
			if (directorView != null)
			{
				int valuables = (int)AccessTools.Field(typeof(ValuableDirector), "valuableTargetAmount").GetValue(director);
				int cosmetics = (int)AccessTools.Field(typeof(ValuableDirector), "cosmeticWorldObjectTargetAmount").GetValue(director);
				// A negative target is not sent.
				if (valuables >= 0)
				{
					directorView.RPC("ValuablesTargetSetRPC", to, valuables);
				}
				if (cosmetics >= 0)
				{
					directorView.RPC("CosmeticWorldObjectTargetSetRPC", to, cosmetics);
				}
				directorView.RPC("VolumesAndSwitchSetupRPC", to);
			}
			Plugin.Log.LogInfo($"[LateJoin] Sent level layout to {to.NickName} ({modules} modules).");
		}

		/// <summary>
		/// The list belongs to one LevelGenerator instance. When the instance changes, the list is
		/// emptied lazily on the next access, so props from a previous level are not replayed.
		/// </summary>
		private static List<KeyValuePair<int, int>> BrokenProps()
		{
			if (brokenLevel != LevelGenerator.Instance)
			{
				brokenProps.Clear();
				brokenLevel = LevelGenerator.Instance;
			}
			return brokenProps;
		}

		internal static void PropBroken(PhysGrabObject obj)
		{
			if (!IsHostMP || obj == null)
			{
				return;
			}
			PhotonView view = obj.GetComponent<PhotonView>();
			// Views with ID 0 are skipped, and so are views whose ViewID equals their
			// InstantiationId while owned locally.
			if (view == null || view.ViewID == 0 || (view.ViewID == view.InstantiationId && view.IsMine))
			{
				return;
			}
			// Stored as (ViewID, Prefix) pairs so they can be replayed after the object itself is
			// gone.
			BrokenProps().Add(new KeyValuePair<int, int>(view.ViewID, view.Prefix));
		}

		/// <summary>
		/// Builds an RPC event by hand from a stored view ID, without needing a live PhotonView,
		/// and sends it reliably to one actor. The prefix is added only when positive, stored as a
		/// short.
		/// </summary>
		private static void SendRpc(int viewID, int prefix, string method, Player to)
		{
			Hashtable content = new Hashtable
			{
				{
					(byte)0,
					viewID
				},
				{
					(byte)2,
					PhotonNetwork.ServerTimestamp
				},
				{
					(byte)3,
					method
				}
			};
			if (prefix > 0)
			{
				content[(byte)1] = (short)prefix;
			}
			RaiseEventOptions raiseEventOptions = new RaiseEventOptions
			{
				TargetActors = new int[]
				{
					to.ActorNumber
				}
			};
			PhotonNetwork.NetworkingClient.OpRaiseEvent(200, content, raiseEventOptions, SendOptions.SendReliable);
		}

		/// <summary>
		/// Replays recorded broken props. It then removes, on the joiner, every grab object under a
		/// set-up ValuablePropSwitch whose PropParent is inactive.
		/// </summary>
		private static void SyncProps(Player to)
		{
			int broken = 0;
			int hidden = 0;
			foreach (KeyValuePair<int, int> prop in BrokenProps())
			{
				SendRpc(prop.Key, prop.Value, "DestroyPhysGrabObjectRPC", to);
				broken++;
			}
			foreach (ValuablePropSwitch valuablePropSwitch in UnityEngine.Object.FindObjectsByType<ValuablePropSwitch>(FindObjectsInactive.Include, FindObjectsSortMode.None))
			{
				if (valuablePropSwitch != null && (bool)AccessTools.Field(typeof(ValuablePropSwitch), "SetupComplete").GetValue(valuablePropSwitch) && valuablePropSwitch.PropParent != null && !valuablePropSwitch.PropParent.activeSelf)
				{
					foreach (PhysGrabObject physGrabObject in valuablePropSwitch.PropParent.GetComponentsInChildren<PhysGrabObject>(true))
					{
						PhotonView view = physGrabObject.GetComponent<PhotonView>();
						if (view != null && view.ViewID != 0)
						{
							SendRpc(view.ViewID, view.Prefix, "DestroyPhysGrabObjectRPC", to);
							hidden++;
						}
					}
				}
			}
			Plugin.Log.LogInfo($"[LateJoin] Sent props to {to.NickName} ({broken} broken, {hidden} hidden).");
		}

		/// <summary>
		/// Collects avatars other than the joiner whose level animation has completed. For views
		/// not owned by the host, it builds flat (viewID, actor) lists. Example: with the host as
		/// actor 1 and views 1001 (owner 2) and 2001 (owner 3), toLocal is [1001,1,2001,1] and
		/// toOwner is [1001,2,2001,3].
		/// </summary>
		private static void SyncIntroDone(Player to)
		{
			int actorNumber = PhotonNetwork.LocalPlayer.ActorNumber;
			List<PhotonView> introDone = new List<PhotonView>();
			foreach (PlayerAvatar playerAvatar in GameDirector.instance.PlayerList)
			{
				PhotonView photonView = (playerAvatar != null) ? playerAvatar.photonView : null;
				if (photonView != null && photonView.Owner != null && photonView.Owner != to && paIntroDone(playerAvatar))
				{
					introDone.Add(photonView);
				}
			}
			if (introDone.Count == 0)
			{
				return;
			}
			List<int> toLocal = new List<int>();
			List<int> toOwner = new List<int>();
			foreach (PhotonView view in introDone)
			{
				if (view.OwnerActorNr != actorNumber)
				{
					toLocal.Add(view.ViewID);
					toLocal.Add(actorNumber);
					toOwner.Add(view.ViewID);
					toOwner.Add(view.OwnerActorNr);
				}
			}
			RaiseEventOptions raiseEventOptions = new RaiseEventOptions
			{
				TargetActors = new int[]
				{
					to.ActorNumber
				}
			};
			// The two events frame the per-view RPCs: the first pairs views with the host, the
			// RPCs follow, then the second restores the real owners. Keep this order.
			if (toLocal.Count > 0)
			{
				PhotonNetwork.NetworkingClient.OpRaiseEvent(212, toLocal.ToArray(), raiseEventOptions, SendOptions.SendReliable);
			}
			foreach (PhotonView view in introDone)
			{
				view.RPC("LoadingLevelAnimationCompletedRPC", to);
			}
			if (toOwner.Count > 0)
			{
				PhotonNetwork.NetworkingClient.OpRaiseEvent(212, toOwner.ToArray(), raiseEventOptions, SendOptions.SendReliable);
			}
			Plugin.Log.LogInfo($"[LateJoin] Sent level intro state to {to.NickName} ({introDone.Count} players).");
		}

		private static void Resync(Player to)
		{
			// Only levels have rounds, valuables and enemies to resync; the shop and lobby return
			// here.
			if (!SemiFunc.RunIsLevel())
			{
				return;
			}
			int sent = 0;
			RoundDirector round = RoundDirector.instance;
			PhotonView roundView = (round != null) ? rdView(round) : null;
			if (roundView != null)
			{
				roundView.RPC("StartRoundRPC", to, rdHaulGoal(round));
				sent++;
				ExtractionPoint current = rdCurrent(round);
				foreach (GameObject pointObject in rdPoints(round))
				{
					ExtractionPoint point = (pointObject != null) ? pointObject.GetComponent<ExtractionPoint>() : null;
					PhotonView pointView = (point != null) ? epView(point) : null;
					// The current point is handled below, so it is excluded from this loop.
					if (pointView != null && point != current && epState(point) == ExtractionPoint.State.Completed)
					{
						pointView.RPC("StateSetRPC", to, ExtractionPoint.State.Completed);
						sent++;
					}
				}
				if (current != null && epView(current) != null)
				{
					PhotonView currentView = epView(current);
					if (epState(current) == ExtractionPoint.State.Completed)
					{
						currentView.RPC("StateSetRPC", to, ExtractionPoint.State.Completed);
						sent++;
					}
					else
					{
						// An unfinished current point needs activation, state and haul goal. That
						// is three RPCs, counted as 3.
						roundView.RPC("ExtractionPointActivateRPC", to, currentView.ViewID);
						currentView.RPC("StateSetRPC", to, ExtractionPoint.State.Active);
						currentView.RPC("HaulGoalSetRPC", to, current.haulGoal);
						sent += 3;
					}
				}
				if (rdAllDone(round))
				{
					roundView.RPC("ExtractionCompletedAllRPC", to);
					sent++;
				}
			}
			if (ValuableDirector.instance != null)
			{
				foreach (ValuableObject valuable in ValuableDirector.instance.valuableList)
				{
					PhotonView view = (valuable != null) ? voView(valuable) : null;
					if (view != null && view.ViewID != 0)
					{
						// A value is sent only once it has been set, and the discovered state only
						// when it is true.
						if (voValueSet(valuable))
						{
							view.RPC("DollarValueSetRPC", to, voValue(valuable));
							sent++;
						}
						if (voDiscovered(valuable))
						{
							view.RPC("DiscoverRPC", to);
							sent++;
						}
					}
				}
			}
			if (round != null)
			{
				foreach (GameObject hauled in round.dollarHaulList)
				{
					ValuableObject valuable = (hauled != null) ? hauled.GetComponent<ValuableObject>() : null;
					PhotonView view = (valuable != null) ? voView(valuable) : null;
					if (view != null && view.ViewID != 0)
					{
						view.RPC("AddToDollarHaulListRPC", to);
						sent++;
					}
				}
			}
			// FindObjectsOfType skips inactive objects. Only hinges that are broken but not dead
			// are replayed.
			foreach (PhysGrabHinge hinge in UnityEngine.Object.FindObjectsOfType<PhysGrabHinge>())
			{
				PhotonView view = hingeView(hinge);
				if (view != null && view.ViewID != 0 && hingeBroken(hinge) && !hingeDead(hinge))
				{
					view.RPC("HingeBreakRPC", to);
					sent++;
				}
			}
			if (EnemyDirector.instance != null && EnemyDirector.instance.enemiesSpawned != null)
			{
				foreach (EnemyParent enemyParent in EnemyDirector.instance.enemiesSpawned)
				{
					// An enemy still listed but not spawned is despawned on the joiner.
					if (enemyParent != null && enemyParent.photonView != null && !enemySpawned(enemyParent))
					{
						enemyParent.photonView.RPC("DespawnRPC", to);
						sent++;
					}
				}
			}
			if (GameDirector.instance != null)
			{
				foreach (PlayerAvatar playerAvatar in GameDirector.instance.PlayerList)
				{
					if (playerAvatar != null && playerAvatar.photonView != null && playerAvatar.photonView.Owner != to && (playerDisabled(playerAvatar) || playerDeadSet(playerAvatar)))
					{
						// Disabled or dead avatars other than the joiner are replayed as deaths
						// with the argument -1.
						playerAvatar.photonView.RPC("PlayerDeathRPC", to, -1);
						sent++;
					}
				}
			}
			Plugin.Log.LogInfo($"[LateJoin] Resynced level for {to.NickName} ({sent} updates).");
		}

		/// <summary>
		/// Whether this class opened the room; Close and Tick use it so they only undo their own
		/// opening.
		/// </summary>
		private static bool openedByUs;

		/// <summary>
		/// Set only by a fully successful BeforeReload; required by Tick to open the room.
		/// </summary>
		private static bool cacheClean;

		/// <summary>
		/// Set by VanillaCleaned and consumed by the next BeforeReload.
		/// </summary>
		private static bool vanillaCleaned;

		/// <summary>
		/// Unscaled time of the next allowed Tick.
		/// </summary>
		private static float nextTick;

		/// <summary>
		/// LevelGenerator instance that brokenProps belongs to.
		/// </summary>
		private static LevelGenerator brokenLevel;

		/// <summary>
		/// Accessors for non-public members, resolved once when the class first loads and used
		/// throughout with the given field names.
		/// </summary>
		private static readonly AccessTools.FieldRef<RunManager, bool> restarting = AccessTools.FieldRefAccess<RunManager, bool>("restarting");

		private static readonly AccessTools.FieldRef<GameManager, bool> connectRandom = AccessTools.FieldRefAccess<GameManager, bool>("connectRandom");

		private static readonly AccessTools.FieldRef<RunManager, RunManagerPUN> runManagerPUN = AccessTools.FieldRefAccess<RunManager, RunManagerPUN>("runManagerPUN");

		private static readonly AccessTools.FieldRef<RunManagerPUN, PhotonView> punView = AccessTools.FieldRefAccess<RunManagerPUN, PhotonView>("photonView");

		/// <summary>
		/// Delegate to PhotonNetwork's non-public PersistentObjectsSupported, checked in
		/// BeforeReload.
		/// </summary>
		private static readonly Func<bool> persistentObjectsSupported = AccessTools.MethodDelegate<Func<bool>>(AccessTools.Method(typeof(PhotonNetwork), "PersistentObjectsSupported"));

		/// <summary>
		/// Read once from a non-public static field on PhotonNetwork and used as the key of the
		/// cache removal event.
		/// </summary>
		private static readonly object keyByteNine = AccessTools.Field(typeof(PhotonNetwork), "keyByteNine").GetValue(null);

		/// <summary>
		/// Actor numbers that entered during the current level; cleared on level change.
		/// </summary>
		private static readonly HashSet<int> joinedThisLevel = new HashSet<int>();

		/// <summary>
		/// Actors already given a welcome this level, so Welcome runs once each.
		/// </summary>
		private static readonly HashSet<int> welcomed = new HashSet<int>();

		private static readonly AccessTools.FieldRef<Module, PhotonView> modView = AccessTools.FieldRefAccess<Module, PhotonView>("photonView");

		/// <summary>
		/// Order here is the RPC argument order; Flags appends "First" after these.
		/// </summary>
		private static readonly string[] normalSides = new string[]
		{
			"ConnectingTop",
			"ConnectingBottom",
			"ConnectingRight",
			"ConnectingLeft"
		};

		private static readonly string[] megaSides = new string[]
		{
			"ConnectingTopRight",
			"ConnectingTopLeft",
			"ConnectingRightTop",
			"ConnectingRightBot",
			"ConnectingBottomRight",
			"ConnectingBottomLeft",
			"ConnectingLeftTop",
			"ConnectingLeftBot"
		};

		private static readonly List<KeyValuePair<int, int>> brokenProps = new List<KeyValuePair<int, int>>();

		private static readonly AccessTools.FieldRef<PlayerAvatar, bool> paIntroDone = AccessTools.FieldRefAccess<PlayerAvatar, bool>("levelAnimationCompleted");

		private static readonly AccessTools.FieldRef<RoundDirector, PhotonView> rdView = AccessTools.FieldRefAccess<RoundDirector, PhotonView>("photonView");

		private static readonly AccessTools.FieldRef<RoundDirector, int> rdHaulGoal = AccessTools.FieldRefAccess<RoundDirector, int>("haulGoal");

		private static readonly AccessTools.FieldRef<RoundDirector, List<GameObject>> rdPoints = AccessTools.FieldRefAccess<RoundDirector, List<GameObject>>("extractionPointList");

		private static readonly AccessTools.FieldRef<RoundDirector, ExtractionPoint> rdCurrent = AccessTools.FieldRefAccess<RoundDirector, ExtractionPoint>("extractionPointCurrent");

		private static readonly AccessTools.FieldRef<RoundDirector, bool> rdAllDone = AccessTools.FieldRefAccess<RoundDirector, bool>("allExtractionPointsCompleted");

		private static readonly AccessTools.FieldRef<ExtractionPoint, PhotonView> epView = AccessTools.FieldRefAccess<ExtractionPoint, PhotonView>("photonView");

		private static readonly AccessTools.FieldRef<ExtractionPoint, ExtractionPoint.State> epState = AccessTools.FieldRefAccess<ExtractionPoint, ExtractionPoint.State>("currentState");

		private static readonly AccessTools.FieldRef<ValuableObject, PhotonView> voView = AccessTools.FieldRefAccess<ValuableObject, PhotonView>("photonView");

		private static readonly AccessTools.FieldRef<ValuableObject, float> voValue = AccessTools.FieldRefAccess<ValuableObject, float>("dollarValueCurrent");

		private static readonly AccessTools.FieldRef<ValuableObject, bool> voValueSet = AccessTools.FieldRefAccess<ValuableObject, bool>("dollarValueSet");

		private static readonly AccessTools.FieldRef<ValuableObject, bool> voDiscovered = AccessTools.FieldRefAccess<ValuableObject, bool>("discovered");

		private static readonly AccessTools.FieldRef<PhysGrabHinge, PhotonView> hingeView = AccessTools.FieldRefAccess<PhysGrabHinge, PhotonView>("photon");

		private static readonly AccessTools.FieldRef<PhysGrabHinge, bool> hingeBroken = AccessTools.FieldRefAccess<PhysGrabHinge, bool>("broken");

		private static readonly AccessTools.FieldRef<PhysGrabHinge, bool> hingeDead = AccessTools.FieldRefAccess<PhysGrabHinge, bool>("dead");

		private static readonly AccessTools.FieldRef<EnemyParent, bool> enemySpawned = AccessTools.FieldRefAccess<EnemyParent, bool>("Spawned");

		private static readonly AccessTools.FieldRef<PlayerAvatar, bool> playerDisabled = AccessTools.FieldRefAccess<PlayerAvatar, bool>("isDisabled");

		private static readonly AccessTools.FieldRef<PlayerAvatar, bool> playerDeadSet = AccessTools.FieldRefAccess<PlayerAvatar, bool>("deadSet");
	}
}

namespace ChaosParty
{
	[HarmonyPatch(typeof(PhotonNetwork), "LoadLevel", new Type[]
	{
		typeof(string)
	})]
	internal static class LateJoinReloadPatch
	{
		private static void Prefix(string levelName)
		{
			// Only the host's "Reload" load triggers the cache preparation. Exceptions are logged,
			// and since the prefix returns void, LoadLevel still runs.
			if (levelName != "Reload" || !PhotonNetwork.IsMasterClient)
			{
				return;
			}
			try
			{
				LateJoin.BeforeReload();
			}
			catch (Exception arg)
			{
				Plugin.Log.LogError(string.Format("Late join cleanup failed: {0}", arg));
			}
		}
	}
}
