/*
 * Keeps a model of the character's held item on a hand bone and plays its equip, fire, reload,
 * dry-fire and melee impact sounds. OnEnable makes this the presenter's held-item view, subscribes
 * to the weapons component and the match's shots, then refreshes. Refresh registers the view in a
 * static table by entity id and, unless a replay item is shown, hands the held item to Show, which
 * rebuilds the model only when the item or rarity changed. LateUpdate toggles the model's
 * visibility every frame, and OnDisable unsubscribes and unregisters.
 */
using System.Collections.Generic;
using Squall.Audio;
using Squall.Characters;
using Squall.Characters.Presentation;
using Squall.Core;
using Squall.Simulation;
using UnityEngine;

namespace Squall.Weapons.Presentation
{
    /// <summary>
    /// Puts the character's held item in the hands and shows its shots. Refreshed when an
    /// item is equipped and when enabled; Start catches instances neither reaches. The
    /// model attaches to the left or right hand bone, as the model asks.
    /// </summary>
    [DefaultExecutionOrder(20)]
    public sealed class CharacterWeaponsView : MonoBehaviour, IHeldItemView
    {
        /// <summary>
        /// Terrain, buildings and vehicles are the only layers the wood probe can hit.
        /// </summary>
        const int WoodProbeMask = GameLayers.EnvironmentMask;

        /// <summary>
        /// Both must be assigned, in the inspector or through Configure, before the component is
        /// enabled, because OnEnable and OnDisable use them directly.
        /// </summary>
        [SerializeField] CharacterWeapons _weapons;
        [SerializeField] CharacterPresenter _presenter;

        /// <summary>Weapon views by the character's entity id.</summary>
        static readonly Dictionary<int, CharacterWeaponsView> ByEntity = new();

        /// <summary>
        /// These record what Show last displayed. _model stays null when nothing is held or the
        /// item has no held prefab.
        /// </summary>
        WeaponModel _model;
        ItemDefinition _shownItem;
        RarityDefinition _shownRarity;

        MatchSimulation _match;

        /// <summary>The shown item when it is a weapon, else null.</summary>
        public WeaponDefinition ShownWeapon => _shownItem as WeaponDefinition;

        /// <summary>
        /// The weapon's own pose, Unarmed when nothing is shown, and Item for any non-weapon item.
        /// </summary>
        public HeldPose Pose => _shownItem is WeaponDefinition weapon ? weapon.Pose
            : _shownItem is null ? HeldPose.Unarmed : HeldPose.Item;
        public Transform LeftHandGrip => _model != null ? _model.LeftHandGrip : null;
        public Transform Muzzle => _model != null ? _model.Muzzle : null;
        /// <summary>
        /// Reads the live weapon from the weapons component rather than the shown item, and is 0
        /// when there is none.
        /// </summary>
        public float ReloadDuration => _weapons != null && _weapons.Weapon != null
            ? _weapons.Weapon.ReloadDuration : 0f;
        /// <summary>
        /// Non-zero only for a shown melee weapon. For example, a FireRate of 2 gives a 0.5 s swing
        /// interval.
        /// </summary>
        public float SwingInterval => ShownWeapon != null && ShownWeapon.Ballistics == Ballistics.Melee
            ? ShownWeapon.FireInterval : 0f;
        public WeaponModel Model => _model;

        /// <summary>The character's weapon view, if one is registered.</summary>
        public static bool TryGet(int entityId, out CharacterWeaponsView view) =>
            ByEntity.TryGetValue(entityId, out view);

        public void Configure(CharacterWeapons weapons, CharacterPresenter presenter)
        {
            _weapons = weapons;
            _presenter = presenter;
        }

        void OnEnable()
        {
            _presenter.HeldItem = this;
            _weapons.Equipped += OnEquipped;
            _weapons.ReloadStarted += OnReloadStarted;
            _weapons.DryFired += OnDryFired;
            _match = _presenter.Character.Match;
            if (_match != null) _match.ShotShown += OnShot;
            Refresh();
        }

        void OnDisable()
        {
            _weapons.Equipped -= OnEquipped;
            _weapons.ReloadStarted -= OnReloadStarted;
            _weapons.DryFired -= OnDryFired;
            if (_match != null) _match.ShotShown -= OnShot;
            ByEntity.Remove(_presenter.Character.EntityId);
        }

        void Start() => Refresh();

        /// <summary>Hides the model in movement modes that busy the hands, while knocked down,
        /// while attacking with a weapon and at hidden detail.</summary>
        void LateUpdate()
        {
            if (_model == null) return;
            // A swing hides the model only when a weapon is shown, so a non-weapon item stays
            // visible. SetActive is called only when the visibility actually changes.
            CharacterSnapshot state = _presenter.State;
            // Water, the glider and the zipline trolley busy the hands.
            bool handsBusy = state.Mode is MoveMode.Swimming or MoveMode.Gliding or MoveMode.Hanging;
            bool visible = !handsBusy && !_presenter.ShownKnocked &&
                           (state.UpperBody != UpperBodyAction.Swing || ShownWeapon == null) &&
                           _presenter.Detail != PresentationDetail.Hidden;
            if (_model.gameObject.activeSelf != visible) _model.gameObject.SetActive(visible);
        }

        void OnEquipped(CharacterWeapons weapons)
        {
            // Compared before Refresh, because Refresh can overwrite _shownItem. Afterwards the
            // two would match, and the equip sound would never play.
            bool changed = weapons.HeldItem != _shownItem;
            Refresh();
            if (changed && ShownWeapon != null)
                AudioPlayer.Play(ShownWeapon.EquipSound,
                                 transform.position + Vector3.up * 1.2f, 1f);
        }

        void Refresh()
        {
            // Registration happens even during a replay, so TryGet still finds this view.
            ByEntity[_presenter.Character.EntityId] = this;
            if (_replaying) return;
            Show(_weapons.HeldItem, _weapons.HeldRarity);
        }

        bool _replaying;

        /// <summary>Shows an item for a replay; the held item is ignored until EndReplay.</summary>
        public void ShowReplayItem(ItemDefinition item, RarityDefinition rarity)
        {
            _replaying = true;
            Show(item, rarity);
        }

        public void EndReplay()
        {
            _replaying = false;
            Refresh();
        }

        void Show(ItemDefinition item, RarityDefinition rarity)
        {
            // Returns early when nothing changed. A model destroyed elsewhere compares equal to
            // null, so the same item with a prefab is rebuilt.
            if (item == _shownItem && rarity == _shownRarity && (_model != null || item == null || item.HeldPrefab == null))
                return;
            if (_model != null) Destroy(_model.gameObject);
            _model = null;
            _shownItem = item;
            _shownRarity = rarity;
            if (item == null || item.HeldPrefab == null) return;

            _model = Instantiate(item.HeldPrefab).GetComponent<WeaponModel>();
            // The instantiated prefab's WeaponModel decides which hand bone it attaches to.
            _model.AttachTo(_presenter.Bone(_model.LeftHand ? HumanBodyBones.LeftHand
                                                            : HumanBodyBones.RightHand));
            _model.ApplyRarity(rarity);
        }

        void OnShot(ShotEvent shot)
        {
            // ShotShown carries every shooter's shots, so only this character's shots pass.
            if (shot.ShooterId != _presenter.Character.EntityId || ShownWeapon == null) return;
            // Only melee plays impacts here. The character sound is used for character hits when
            // set; the wood sound is used for world hits when set and the probe finds wood;
            // ImpactSound is used otherwise.
            if (shot.Impact)
            {
                if (ShownWeapon.Ballistics == Ballistics.Melee)
                    AudioPlayer.Play(
                        shot.Hit == ShotHit.Character && ShownWeapon.ImpactCharacterSound != null
                            ? ShownWeapon.ImpactCharacterSound
                            : shot.Hit == ShotHit.World && ShownWeapon.ImpactWoodSound != null &&
                              LandedOnWood(shot)
                                ? ShownWeapon.ImpactWoodSound
                                : ShownWeapon.ImpactSound,
                        shot.End, 1f);
                return;
            }

            // Pellets of one shot share a single flash and fire sound.
            if (!shot.FirstPellet) return;
            if (_model != null && _model.Flash != null) _model.Flash.Play();
            // Without a muzzle transform, the sound plays 1.3 m above the character's origin.
            AudioPlayer.Play(ShownWeapon.FireSound,
                             Muzzle != null ? Muzzle.position : transform.position + Vector3.up * 1.3f,
                             1f);
        }

        static bool LandedOnWood(ShotEvent shot)
        {
            // Starts 0.1 m off the surface along the normal and casts 0.3 m back, reaching 0.2 m
            // behind the hit point. It tests environment layers only and ignores triggers.
            if (!Physics.Raycast(shot.End + shot.Normal * 0.1f, -shot.Normal,
                    out RaycastHit hit, 0.3f,
                    WoodProbeMask, QueryTriggerInteraction.Ignore))
                return false;
            // Hits on the building layer count as wood.
            if (hit.collider.gameObject.layer == GameLayers.Building) return true;
            // Terrain hits ask whether a terrain tree stands at the end point. Other colliders are
            // judged by their model name.
            if (hit.collider is TerrainCollider && hit.collider.TryGetComponent(out Terrain terrain))
                return LevelMaterials.OnTerrainTree(terrain, shot.End);
            return LevelMaterials.IsTree(LevelMaterials.ModelName(hit.collider.transform));
        }

        void OnReloadStarted(CharacterWeapons weapons)
        {
            if (ShownWeapon != null)
                AudioPlayer.Play(ShownWeapon.ReloadSound,
                                 transform.position + Vector3.up * 1.3f, 1f);
        }

        void OnDryFired(CharacterWeapons weapons)
        {
            if (ShownWeapon != null)
                AudioPlayer.Play(ShownWeapon.EmptySound,
                                 transform.position + Vector3.up * 1.3f, 1f);
        }
    }
}
