// Stand-in for the game's Assembly-CSharp: the pre-raid screens (side selection, location selection), the player
// model view and the UI sounds. Screens are plain components whose fields a test or run fills in.
using EFT;
using UnityEngine;
using UnityEngine.UI;

namespace EFT.UI
{
    public enum EUISoundType
    {
        ButtonOver
    }

    public class GUISounds : MonoBehaviour
    {
        public void PlayUISound(EUISoundType soundType)
        {
        }
    }

    /// <summary>Renders a character model (its PlayerBody) into a texture.</summary>
    public class PlayerModelView : MonoBehaviour
    {
        public Transform _playerBody;

        public Transform PlayerBody => _playerBody;

        /// <summary>Tears the model down.</summary>
        public void Close()
        {
            if (_playerBody != null)
            {
                Destroy(_playerBody.gameObject);
            }

            _playerBody = null;
        }
    }
}

namespace EFT.UI.DragAndDrop
{
    // The character view imports this namespace; nothing in it is used.
    public abstract class ItemView : MonoBehaviour
    {
    }
}

namespace EFT.UI.Matchmaker
{
    public class MatchMakerSideSelectionScreen : MonoBehaviour
    {
        public Button _pmcBigButton;
        public Button _savagesBigButton;
        public RectTransform _pmcButton;
        public RectTransform _savagesButton;
        public PlayerModelView _pmcModelView;
        public PlayerModelView _savageModelView;
        public DefaultUIButton _backButton;
        public DefaultUIButton _nextButton;
        public GameObject _backButtonSpawner;
        public GameObject _nextButtonSpawner;
        public GameObject _alternativeBackButton;
        public ESideType SelectedSide;

        public void Awake()
        {
            _pmcBigButton?.onClick.AddListener(() => SelectedSide = ESideType.Pmc);
            _savagesBigButton?.onClick.AddListener(() => SelectedSide = ESideType.Savage);
        }
    }

    public class MatchMakerSelectionLocationScreen : MonoBehaviour
    {
        public DefaultUIButton _nextButton;
        public DefaultUIButton _mapButton;
        public DefaultUIButton _readyButton;
        public LocationTimePanel _locationTimePanel;
        public LocationInfoPanel _locationInfo;

        public void Awake()
        {
        }
    }

    public class LocationTimePanel : MonoBehaviour
    {
        public RectTransform _timePanel;
        public GameObject _weatherIcon;
    }

    public class LocationInfoPanel : MonoBehaviour
    {
    }
}
