using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Effects;
using QuaveMex.App.Models;

namespace QuaveMex.App.Views.Controls;
