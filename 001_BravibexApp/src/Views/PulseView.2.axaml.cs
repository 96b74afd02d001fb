namespace Bravibex.App.Views;

using Avalonia.Controls;
using CommunityToolkit.Mvvm.Messaging;
using Bravibex.App.ViewModels;
using Bravibex.App.Windows;
using Bravibex.Domain.Models;

public partial class PulseView : UserControl
{
}
