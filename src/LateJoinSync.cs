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
		/// Counts players who joined during this level and are still in the room. It returns 0 when
		/// there are none or there is no room.
		/// </summary>
		internal static int NotCountedYet
		{
			get
			{
				if (LateJoin.joinedThisLevel.Count == 0 || PhotonNetwork.CurrentRoom == null)
				{
					return 0;
				}
				return LateJoin.joinedThisLevel.Count((int a) => PhotonNetwork.CurrentRoom.Players.ContainsKey(a));
			}
		}

		private static bool InRun
		{
			get
			{
				RunManager instance = RunManager.instance;
				return !(instance == null) && !(instance.levelCurrent == null) && (SemiFunc.RunIsLevel() || SemiFunc.RunIsShop() || SemiFunc.RunIsLobby());
			}
		}

		private static bool IsHostMP
		{
			get
			{
				return SemiFunc.IsMultiplayer() && PhotonNetwork.IsMasterClient && PhotonNetwork.CurrentRoom != null;
			}
		}

		/// <summary>
		/// Throttled to every 0.5 s of unscaled time, so time scale does not slow it down. The room
		/// is closed only if this class opened it.
		/// </summary>
		internal static void Tick()
		{
			if (Time.unscaledTime < LateJoin.nextTick)
			{
				return;
			}
			LateJoin.nextTick = Time.unscaledTime + 0.5f;
			// Without host rights there is nothing to manage, and the flag is reset so a later
			// host starts fresh.
			if (!LateJoin.IsHostMP)
			{
				LateJoin.openedByUs = false;
				return;
			}
			// The room opens only after the cache cleanup has succeeded and the level has finished
			// generating, and only while no restart is under way.
			bool flag = LateJoin.Enabled && LateJoin.cacheClean && LateJoin.InRun && LevelGenerator.Instance != null && LevelGenerator.Instance.Generated && !LateJoin.restarting(RunManager.instance);
			if (flag && !LateJoin.openedByUs)
			{
				LateJoin.Open();
				return;
			}
			if (!flag && LateJoin.openedByUs)
			{
				LateJoin.Close("not joinable right now");
			}
		}

		private static void Open()
		{
			LateJoin.openedByUs = true;
			PhotonNetwork.SetRoomOpen(true);
			// Rooms from random matchmaking are made visible in Photon. Otherwise the Steam lobby
			// is unlocked instead.
			if (GameManager.instance != null && LateJoin.connectRandom(GameManager.instance))
			{
				PhotonNetwork.CurrentRoom.IsVisible = true;
			}
			else
			{
				SteamLobbyManager instance = SteamLobbyManager.instance;
				if (instance != null)
				{
					instance.UnlockLobby(false);
				}
			}
			// RunManager.instance is not null here, since Open is only reached through InRun.
			Plugin.Log.LogInfo("[LateJoin] Room open (" + RunManager.instance.levelCurrent?.name + ").");
		}

		/// <summary>
		/// openedByUs is cleared even when there is no room, so Tick will not try to close again.
		/// </summary>
		private static void Close(string reason)
		{
			LateJoin.openedByUs = false;
			Room currentRoom = PhotonNetwork.CurrentRoom;
			if (currentRoom == null)
			{
				return;
			}
			PhotonNetwork.SetRoomOpen(false);
			currentRoom.IsVisible = false;
			SteamLobbyManager instance = SteamLobbyManager.instance;
			if (instance != null)
			{
				instance.LockLobby();
			}
			Plugin.Log.LogInfo("[LateJoin] Room closed (" + reason + ").");
		}

		/// <summary>
		/// Clears the per-level sets before closing. Anyone who joins after this is counted for the
		/// new level.
		/// </summary>
		internal static void LevelChanging()
		{
			_ = Runner.Instance;
			LateJoin.cacheClean = (LateJoin.vanillaCleaned = false);
			LateJoin.joinedThisLevel.Clear();
			LateJoin.welcomed.Clear();
			if (LateJoin.openedByUs && LateJoin.IsHostMP)
			{
				LateJoin.Close("level change");
			}
			LateJoin.openedByUs = false;
		}

		/// <summary>
		/// Runs before every reload. cacheClean drops to false first, so any early return below
		/// leaves late joins off for the coming level. vanillaCleaned is read and then reset, so it
		/// counts for one reload only.
		/// </summary>
		internal static void BeforeReload()
		{
			LateJoin.cacheClean = false;
			bool flag = LateJoin.vanillaCleaned;
			LateJoin.vanillaCleaned = false;
			if (!LateJoin.Enabled || !LateJoin.IsHostMP || !LateJoin.InRun)
			{
				return;
			}
			// A room that is still open could take joiners during the cleanup, so late joins stay
			// off for this level.
			if (PhotonNetwork.CurrentRoom.IsOpen)
			{
				Plugin.Log.LogWarning("[LateJoin] Room still open at level change, late joins off for this level.");
				return;
			}
			if (!LateJoin.persistentObjectsSupported())
			{
				Plugin.Log.LogWarning("[LateJoin] Room doesn't support cache cleanup, late joins off for this level.");
				return;
			}
			// If the game already cleaned the room cache for this reload, this second cleanup
			// event is skipped.
			if (!flag)
			{
				Hashtable customEventContent = new Hashtable
				{
					{
						LateJoin.keyByteNine,
						false
					}
				};
				RaiseEventOptions raiseEventOptions = new RaiseEventOptions
				{
					CachingOption = EventCaching.RemoveFromRoomCache,
					Receivers = ReceiverGroup.MasterClient
				};
				if (!PhotonNetwork.RaiseEvent(0, customEventContent, raiseEventOptions, SendOptions.SendReliable))
				{
					Plugin.Log.LogWarning("[LateJoin] Cache cleanup failed, late joins off for this level.");
					return;
				}
			}
			RunManager instance = RunManager.instance;
			RunManagerPUN runManagerPUN = LateJoin.runManagerPUN(instance);
			PhotonView photonView = (runManagerPUN != null) ? LateJoin.punView(runManagerPUN) : null;
			if (photonView == null)
			{
				Plugin.Log.LogWarning("[LateJoin] Level sync not found, late joins off for this level.");
				return;
			}
			// OthersBuffered keeps this call in the room cache. Anyone who joins later then
			// receives the current level name and levelsCompleted.
			photonView.RPC("UpdateLevelRPC", RpcTarget.OthersBuffered, new object[]
			{
				instance.levelCurrent.name,
				instance.levelsCompleted,
				false
			});
			// This is set only once every check above has passed. Tick will not reopen the room
			// while it is false.
			LateJoin.cacheClean = true;
		}

		internal static void VanillaCleaned()
		{
			LateJoin.vanillaCleaned = true;
		}

		/// <summary>
		/// Only joins during a run while this client is host are recorded. Duplicate actor numbers
		/// collapse in the set.
		/// </summary>
		internal static void PlayerEntered(Player player)
		{
			if (player == null || !LateJoin.IsHostMP || !LateJoin.InRun)
			{
				return;
			}
			LateJoin.joinedThisLevel.Add(player.ActorNumber);
			Plugin.Log.LogInfo("[LateJoin] " + player.NickName + " joined mid-run.");
		}

		internal static void Registered(PlayerAvatar avatar, bool known)
		{
			if (avatar == null || avatar.photonView == null || avatar.photonView.Owner == null)
			{
				return;
			}
			int actorNumber = avatar.photonView.Owner.ActorNumber;
			// welcomed.Add returns false for an actor already welcomed, so Welcome runs at most
			// once per actor per level. Only actors seen by PlayerEntered during this level
			// qualify.
			if (!LateJoin.joinedThisLevel.Contains(actorNumber) || !LateJoin.welcomed.Add(actorNumber))
			{
				return;
			}
			Runner.Run(LateJoin.Welcome(avatar.photonView.Owner, SemiFunc.PlayerGetSteamID(avatar), SemiFunc.PlayerGetName(avatar), known));
		}

		/// <summary>
		/// IsHostMP is checked first, which guarantees CurrentRoom is not null before Players is
		/// read.
		/// </summary>
		private static bool StillHere(Player player)
		{
			return LateJoin.IsHostMP && player != null && PhotonNetwork.CurrentRoom.Players.ContainsKey(player.ActorNumber);
		}

		/// <summary>
		/// Each sync step has its own try, so one failure does not skip the rest. After the 5 s
		/// wait the player may have left, so StillHere is checked before the second round. The
		/// intro state is sent again in that round.
		/// </summary>
		private static IEnumerator Welcome(Player player, string steamID, string name, bool known)
		{
			try
			{
				LateJoin.SyncLayout(player);
			}
			catch (Exception arg)
			{
				Plugin.Log.LogError(string.Format("[LateJoin] Layout sync failed: {0}", arg));
			}
			try
			{
				LateJoin.SyncIntroDone(player);
			}
			catch (Exception arg2)
			{
				Plugin.Log.LogError(string.Format("[LateJoin] Intro sync failed: {0}", arg2));
			}
			PunManager instance = PunManager.instance;
			if (instance != null)
			{
				instance.SyncAllDictionaries();
			}
			Plugin.Log.LogInfo(string.Concat(new string[]
			{
				"[LateJoin] Sent stats to ",
				name,
				" (",
				known ? "in this save" : "new to this save",
				")."
			}));
			yield return new WaitForSeconds(5f);
			if (!LateJoin.StillHere(player))
			{
				yield break;
			}
			try
			{
				LateJoin.SyncIntroDone(player);
			}
			catch (Exception arg3)
			{
				Plugin.Log.LogError(string.Format("[LateJoin] Intro sync failed: {0}", arg3));
			}
			try
			{
				LateJoin.Resync(player);
			}
			catch (Exception arg4)
			{
				Plugin.Log.LogError(string.Format("[LateJoin] Level resync failed: {0}", arg4));
			}
			try
			{
				LateJoin.SyncProps(player);
			}
			catch (Exception arg5)
			{
				Plugin.Log.LogError(string.Format("[LateJoin] Prop sync failed: {0}", arg5));
			}
			if (!known && Plugin.StarterKitEnabled.Value)
			{
				// Max(1, …) keeps the divisor away from zero. For example, with 3 levels per
				// upgrade, 7 levels completed and a cap of 5, the kit is Min(5, 7/3) = 2 upgrades.
				int num = Mathf.Max(1, Plugin.StarterKitLevelsPer.Value);
				int num2 = Mathf.Min(Plugin.StarterKitMax.Value, RunManager.instance.levelsCompleted / num);
				if (num2 > 0)
				{
					yield return new WaitForSeconds(5f);
					if (LateJoin.StillHere(player))
					{
						// The avatar is looked up again by Steam ID after the waits, not reused
						// from registration.
						PlayerAvatar playerAvatar = SemiFunc.PlayerAvatarGetFromSteamID(steamID);
						if (!(playerAvatar == null))
						{
							Dictionary<string, int> kit = new Dictionary<string, int>();
							// Random picks may repeat, so they are counted per key. Two draws of
							// the same upgrade become one Give with an amount of 2.
							for (int i = 0; i < num2; i++)
							{
								string key = Upgrades.PickRandom();
								int value;
								kit.TryGetValue(key, out value);
								kit[key] = value + 1;
							}
							foreach (KeyValuePair<string, int> keyValuePair in kit)
							{
								Upgrades.Give(steamID, keyValuePair.Key, keyValuePair.Value);
							}
							Upgrades.Flash(playerAvatar);
							string text = string.Join(", ", from kv in kit
							select string.Format("+{0} {1}", kv.Value, Upgrades.Pretty(kv.Key)));
							Announce.Truck("<b>" + name + "</b> joined. Starter kit: " + text, false);
							Plugin.Log.LogInfo("[LateJoin] Starter kit for " + name + ": " + text);
						}
					}
				}
			}
			yield break;
		}

		/// <summary>
		/// Builds the side flags in the order of names, with "First" appended last. The RPC
		/// arguments must keep that order.
		/// </summary>
		private static object[] Flags(Module module, string[] names)
		{
			object[] array = new object[names.Length + 1];
			for (int i = 0; i < names.Length; i++)
			{
				array[i] = AccessTools.Field(typeof(Module), names[i]).GetValue(module);
			}
			array[names.Length] = AccessTools.Field(typeof(Module), "First").GetValue(module);
			return array;
		}

		/// <summary>
		/// Inactive modules are included. Only modules with a view are sent and counted.
		/// </summary>
		private static void SyncLayout(Player to)
		{
			int num = 0;
			foreach (Module module in UnityEngine.Object.FindObjectsByType<Module>(FindObjectsInactive.Include, FindObjectsSortMode.None))
			{
				PhotonView photonView = LateJoin.modView(module);
				if (!(photonView == null))
				{
					if (module.type == Module.Type.Mega)
					{
						photonView.RPC("ModuleConnectionSetMegaRPC", to, LateJoin.Flags(module, LateJoin.megaSides));
					}
					else
					{
						photonView.RPC("ModuleConnectionSetRPC", to, LateJoin.Flags(module, LateJoin.normalSides));
					}
					num++;
				}
			}
			ValuableDirector instance = ValuableDirector.instance;
			PhotonView photonView2 = (instance != null) ? instance.GetComponent<PhotonView>() : null;
			if (photonView2 != null)
			{
				int num2 = (int)AccessTools.Field(typeof(ValuableDirector), "valuableTargetAmount").GetValue(instance);
				int num3 = (int)AccessTools.Field(typeof(ValuableDirector), "cosmeticWorldObjectTargetAmount").GetValue(instance);
				// Negative targets are not sent.
				if (num2 >= 0)
				{
					photonView2.RPC("ValuablesTargetSetRPC", to, new object[]
					{
						num2
					});
				}
				if (num3 >= 0)
				{
					photonView2.RPC("CosmeticWorldObjectTargetSetRPC", to, new object[]
					{
						num3
					});
				}
				photonView2.RPC("VolumesAndSwitchSetupRPC", to, Array.Empty<object>());
			}
			Plugin.Log.LogInfo(string.Format("[LateJoin] Sent level layout to {0} ({1} modules).", to.NickName, num));
		}

		/// <summary>
		/// The list belongs to the current LevelGenerator. When the generator changes, earlier
		/// entries are dropped, so props broken on a previous level are never sent.
		/// </summary>
		private static List<KeyValuePair<int, int>> BrokenProps()
		{
			if (!(LateJoin.brokenLevel == LevelGenerator.Instance))
			{
				LateJoin.brokenProps.Clear();
				LateJoin.brokenLevel = LevelGenerator.Instance;
			}
			return LateJoin.brokenProps;
		}

		internal static void PropBroken(PhysGrabObject obj)
		{
			if (!LateJoin.IsHostMP || obj == null)
			{
				return;
			}
			PhotonView component = obj.GetComponent<PhotonView>();
			// Views with no id are skipped. Views whose ViewID equals their InstantiationId and
			// that the host owns are also skipped, so they are never replayed as destroyed.
			if (component == null || component.ViewID == 0 || (component.ViewID == component.InstantiationId && component.IsMine))
			{
				return;
			}
			LateJoin.BrokenProps().Add(new KeyValuePair<int, int>(component.ViewID, component.Prefix));
		}

		/// <summary>
		/// Sends a single named RPC to one actor only through TargetActors. Without a caching
		/// option it never enters the room cache.
		/// </summary>
		private static void SendRpc(int viewID, int prefix, string method, Player to)
		{
			Hashtable hashtable = new Hashtable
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
			// The prefix key is only added when the prefix is positive. It is narrowed to short.
			if (prefix > 0)
			{
				hashtable[(byte)1] = (short)prefix;
			}
			RaiseEventOptions raiseEventOptions = new RaiseEventOptions
			{
				TargetActors = new int[]
				{
					to.ActorNumber
				}
			};
			PhotonNetwork.NetworkingClient.OpRaiseEvent(200, hashtable, raiseEventOptions, SendOptions.SendReliable);
		}

		private static void SyncProps(Player to)
		{
			int num = 0;
			int num2 = 0;
			foreach (KeyValuePair<int, int> keyValuePair in LateJoin.BrokenProps())
			{
				LateJoin.SendRpc(keyValuePair.Key, keyValuePair.Value, "DestroyPhysGrabObjectRPC", to);
				num++;
			}
			// A prop switch that has finished setup with its PropParent inactive counts as hidden.
			// Each networked child of that parent is sent as destroyed.
			foreach (ValuablePropSwitch valuablePropSwitch in UnityEngine.Object.FindObjectsByType<ValuablePropSwitch>(FindObjectsInactive.Include, FindObjectsSortMode.None))
			{
				if (!(valuablePropSwitch == null) && (bool)AccessTools.Field(typeof(ValuablePropSwitch), "SetupComplete").GetValue(valuablePropSwitch) && !(valuablePropSwitch.PropParent == null) && !valuablePropSwitch.PropParent.activeSelf)
				{
					foreach (PhysGrabObject physGrabObject in valuablePropSwitch.PropParent.GetComponentsInChildren<PhysGrabObject>(true))
					{
						PhotonView component = physGrabObject.GetComponent<PhotonView>();
						if (!(component == null) && component.ViewID != 0)
						{
							LateJoin.SendRpc(component.ViewID, component.Prefix, "DestroyPhysGrabObjectRPC", to);
							num2++;
						}
					}
				}
			}
			Plugin.Log.LogInfo(string.Format("[LateJoin] Sent props to {0} ({1} broken, {2} hidden).", to.NickName, num, num2));
		}

		/// <summary>
		/// The event 212 pairs are sent in a fixed order. First each view is paired with the local
		/// actor, then the RPCs go out, then each view is paired back with its OwnerActorNr. Views
		/// the host already owns appear in neither list but still get the RPC.
		/// </summary>
		private static void SyncIntroDone(Player to)
		{
			int actorNumber = PhotonNetwork.LocalPlayer.ActorNumber;
			List<PhotonView> list = new List<PhotonView>();
			foreach (PlayerAvatar playerAvatar in GameDirector.instance.PlayerList)
			{
				PhotonView photonView = (playerAvatar != null) ? playerAvatar.photonView : null;
				if (!(photonView == null) && photonView.Owner != null && photonView.Owner != to && LateJoin.paIntroDone(playerAvatar))
				{
					list.Add(photonView);
				}
			}
			// When no other player has finished the intro, nothing is sent.
			if (list.Count == 0)
			{
				return;
			}
			List<int> list2 = new List<int>();
			List<int> list3 = new List<int>();
			foreach (PhotonView photonView2 in list)
			{
				if (photonView2.OwnerActorNr != actorNumber)
				{
					list2.Add(photonView2.ViewID);
					list2.Add(actorNumber);
					list3.Add(photonView2.ViewID);
					list3.Add(photonView2.OwnerActorNr);
				}
			}
			RaiseEventOptions raiseEventOptions = new RaiseEventOptions
			{
				TargetActors = new int[]
				{
					to.ActorNumber
				}
			};
			if (list2.Count > 0)
			{
				PhotonNetwork.NetworkingClient.OpRaiseEvent(212, list2.ToArray(), raiseEventOptions, SendOptions.SendReliable);
			}
			foreach (PhotonView photonView3 in list)
			{
				photonView3.RPC("LoadingLevelAnimationCompletedRPC", to, Array.Empty<object>());
			}
			if (list3.Count > 0)
			{
				PhotonNetwork.NetworkingClient.OpRaiseEvent(212, list3.ToArray(), raiseEventOptions, SendOptions.SendReliable);
			}
			Plugin.Log.LogInfo(string.Format("[LateJoin] Sent level intro state to {0} ({1} players).", to.NickName, list.Count));
		}

		/// <summary>
		/// Only runs on a level, not in the shop or lobby.
		/// </summary>
		private static void Resync(Player to)
		{
			if (!SemiFunc.RunIsLevel())
			{
				return;
			}
			int num = 0;
			RoundDirector instance = RoundDirector.instance;
			PhotonView photonView = (instance != null) ? LateJoin.rdView(instance) : null;
			if (photonView != null)
			{
				photonView.RPC("StartRoundRPC", to, new object[]
				{
					LateJoin.rdHaulGoal(instance)
				});
				num++;
				ExtractionPoint extractionPoint = LateJoin.rdCurrent(instance);
				foreach (GameObject gameObject in LateJoin.rdPoints(instance))
				{
					ExtractionPoint extractionPoint2 = (gameObject != null) ? gameObject.GetComponent<ExtractionPoint>() : null;
					PhotonView photonView2 = (extractionPoint2 != null) ? LateJoin.epView(extractionPoint2) : null;
					if (!(photonView2 == null) && !(extractionPoint2 == extractionPoint) && LateJoin.epState(extractionPoint2) == ExtractionPoint.State.Completed)
					{
						photonView2.RPC("StateSetRPC", to, new object[]
						{
							ExtractionPoint.State.Completed
						});
						num++;
					}
				}
				// The current extraction point is handled after the loop, which skips it. If it is
				// completed, only its state is sent. Otherwise three calls go out: activation,
				// Active state and haul goal, which is why the count goes up by 3.
				if (extractionPoint != null && LateJoin.epView(extractionPoint) != null)
				{
					PhotonView photonView3 = LateJoin.epView(extractionPoint);
					if (LateJoin.epState(extractionPoint) == ExtractionPoint.State.Completed)
					{
						photonView3.RPC("StateSetRPC", to, new object[]
						{
							ExtractionPoint.State.Completed
						});
						num++;
					}
					else
					{
						photonView.RPC("ExtractionPointActivateRPC", to, new object[]
						{
							photonView3.ViewID
						});
						photonView3.RPC("StateSetRPC", to, new object[]
						{
							ExtractionPoint.State.Active
						});
						photonView3.RPC("HaulGoalSetRPC", to, new object[]
						{
							extractionPoint.haulGoal
						});
						num += 3;
					}
				}
				if (LateJoin.rdAllDone(instance))
				{
					photonView.RPC("ExtractionCompletedAllRPC", to, Array.Empty<object>());
					num++;
				}
			}
			if (ValuableDirector.instance != null)
			{
				foreach (ValuableObject valuableObject in ValuableDirector.instance.valuableList)
				{
					PhotonView photonView4 = (valuableObject != null) ? LateJoin.voView(valuableObject) : null;
					if (!(photonView4 == null) && photonView4.ViewID != 0)
					{
						if (LateJoin.voValueSet(valuableObject))
						{
							photonView4.RPC("DollarValueSetRPC", to, new object[]
							{
								LateJoin.voValue(valuableObject)
							});
							num++;
						}
						if (LateJoin.voDiscovered(valuableObject))
						{
							photonView4.RPC("DiscoverRPC", to, Array.Empty<object>());
							num++;
						}
					}
				}
			}
			if (instance != null)
			{
				foreach (GameObject gameObject2 in instance.dollarHaulList)
				{
					ValuableObject valuableObject2 = (gameObject2 != null) ? gameObject2.GetComponent<ValuableObject>() : null;
					PhotonView photonView5 = (valuableObject2 != null) ? LateJoin.voView(valuableObject2) : null;
					if (!(photonView5 == null) && photonView5.ViewID != 0)
					{
						photonView5.RPC("AddToDollarHaulListRPC", to, Array.Empty<object>());
						num++;
					}
				}
			}
			foreach (PhysGrabHinge physGrabHinge in UnityEngine.Object.FindObjectsOfType<PhysGrabHinge>())
			{
				PhotonView photonView6 = LateJoin.hingeView(physGrabHinge);
				if (!(photonView6 == null) && photonView6.ViewID != 0 && LateJoin.hingeBroken(physGrabHinge) && !LateJoin.hingeDead(physGrabHinge))
				{
					photonView6.RPC("HingeBreakRPC", to, Array.Empty<object>());
					num++;
				}
			}
			if (EnemyDirector.instance != null && EnemyDirector.instance.enemiesSpawned != null)
			{
				foreach (EnemyParent enemyParent in EnemyDirector.instance.enemiesSpawned)
				{
					// Enemies that are listed but not spawned are despawned on the newcomer's
					// side.
					if (!(enemyParent == null) && !(enemyParent.photonView == null) && !LateJoin.enemySpawned(enemyParent))
					{
						enemyParent.photonView.RPC("DespawnRPC", to, Array.Empty<object>());
						num++;
					}
				}
			}
			if (GameDirector.instance != null)
			{
				foreach (PlayerAvatar playerAvatar in GameDirector.instance.PlayerList)
				{
					// The newcomer's own avatar is skipped. Any other disabled or dead avatar gets
					// PlayerDeathRPC with -1.
					if (!(playerAvatar == null) && !(playerAvatar.photonView == null) && playerAvatar.photonView.Owner != to && (LateJoin.playerDisabled(playerAvatar) || LateJoin.playerDeadSet(playerAvatar)))
					{
						playerAvatar.photonView.RPC("PlayerDeathRPC", to, new object[]
						{
							-1
						});
						num++;
					}
				}
			}
			Plugin.Log.LogInfo(string.Format("[LateJoin] Resynced level for {0} ({1} updates).", to.NickName, num));
		}

		private static bool openedByUs;

		private static bool cacheClean;

		private static bool vanillaCleaned;

		private static float nextTick;

		private static LevelGenerator brokenLevel;

		private static readonly AccessTools.FieldRef<RunManager, bool> restarting = AccessTools.FieldRefAccess<RunManager, bool>("restarting");

		private static readonly AccessTools.FieldRef<GameManager, bool> connectRandom = AccessTools.FieldRefAccess<GameManager, bool>("connectRandom");

		private static readonly AccessTools.FieldRef<RunManager, RunManagerPUN> runManagerPUN = AccessTools.FieldRefAccess<RunManager, RunManagerPUN>("runManagerPUN");

		private static readonly AccessTools.FieldRef<RunManagerPUN, PhotonView> punView = AccessTools.FieldRefAccess<RunManagerPUN, PhotonView>("photonView");

		private static readonly Func<bool> persistentObjectsSupported = AccessTools.MethodDelegate<Func<bool>>(AccessTools.Method(typeof(PhotonNetwork), "PersistentObjectsSupported", null, null), null, true);

		private static readonly object keyByteNine = AccessTools.Field(typeof(PhotonNetwork), "keyByteNine").GetValue(null);

		private static readonly HashSet<int> joinedThisLevel = new HashSet<int>();

		private static readonly HashSet<int> welcomed = new HashSet<int>();

		private static readonly AccessTools.FieldRef<Module, PhotonView> modView = AccessTools.FieldRefAccess<Module, PhotonView>("photonView");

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
		// Only the host's "Reload" loads trigger the cleanup. Exceptions are caught so a failed
		// cleanup does not stop the level load.
		private static void Prefix(string levelName)
		{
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
