/*
 * Tracks which product's player owns the current playback session. A player registers its product
 * id with a callback that reports its live state. Queries count the product as playing only while
 * that callback returns Playing or Paused; a callback that throws or returns null counts as no
 * playback. PlaybackChanged fires on each register, matching end and refresh.
 */
using CommunityToolkit.Maui.Core.Primitives;
using System;

namespace MobApp.Services
{
    public sealed class PlaybackStateService
    {
        private int? _activeProductId;
        /// <summary>
        /// Held until the session ends, so a provider that only the service references is not
        /// collected while its player lives.
        /// </summary>
        private Func<MediaElementState?>? _stateProvider;

        public event Action? PlaybackChanged;

        public int? CurrentlyPlayingProductId
        {
            get
            {
                if (_activeProductId is null)
                {
                    return null;
                }

                if (!TryGetLiveState(out var state))
                {
                    return null;
                }

                return state is MediaElementState.Playing or MediaElementState.Paused
                    ? _activeProductId
                    : null;
            }
        }

        /// <summary>
        /// Replaces any earlier session without ending it, so the latest player wins.
        /// </summary>
        public void RegisterSession(int productId, Func<MediaElementState?> stateProvider)
        {
            _activeProductId = productId;
            _stateProvider = stateProvider;
            RaiseChanged();
        }

        public void EndSession(int productId)
        {
            // A non-matching id is ignored, so an older player ending does not clear a newer
            // session.
            if (_activeProductId != productId)
            {
                return;
            }

            _activeProductId = null;
            _stateProvider = null;
            RaiseChanged();
        }

        public bool IsPlaying(int productId)
        {
            if (_activeProductId != productId)
            {
                return false;
            }

            if (!TryGetLiveState(out var state))
            {
                return false;
            }

            return state is MediaElementState.Playing or MediaElementState.Paused;
        }

        /// <summary>
        /// Unlike the read-only queries, this clears the session once the player is stopped, gone
        /// or failing, and it raises the event even when nothing changed.
        /// </summary>
        public void RefreshFromLiveState()
        {
            if (_activeProductId is null)
            {
                return;
            }

            // A null state or a throwing provider also clears the session.
            if (!TryGetLiveState(out var state))
            {
                _activeProductId = null;
                _stateProvider = null;
            }
            else if (state is not MediaElementState.Playing and not MediaElementState.Paused)
            {
                _activeProductId = null;
                _stateProvider = null;
            }

            RaiseChanged();
        }

        /// <summary>
        /// A false return means no provider, a thrown exception or a null state; in each of those
        /// cases state is null.
        /// </summary>
        private bool TryGetLiveState(out MediaElementState? state)
        {
            state = null;
            var provider = _stateProvider;
            if (provider is null)
            {
                return false;
            }

            try
            {
                state = provider();
                return state is not null;
            }
            catch
            {
                return false;
            }
        }

        private void RaiseChanged()
        {
            PlaybackChanged?.Invoke();
        }
    }
}
