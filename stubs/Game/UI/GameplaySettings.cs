// Stand-in for the game's Valheim.SettingsGui.GameplaySettings (assembly_valheim), written from the mod's calls:
// the gameplay tab of the settings window.
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.UI;

namespace Valheim.SettingsGui
{
    public class GameplaySettings : MonoBehaviour
    {
        private Toggle m_skipIntroCinematic;
        private Toggle m_showBuildPieceAuthor;
        private Toggle m_tutorialsEnabled;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Initialize()
        {
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public Task OnOkAsync()
        {
            return Task.CompletedTask;
        }
    }
}
