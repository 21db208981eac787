/*
 * Code-behind for the NomeMarca user control; it only loads its XAML content.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using TalneRel.Core;

namespace TalneRel.Controles
{
    public partial class NomeMarca : UserControl
    {
        public NomeMarca() { InitializeComponent(); }
    }
}
