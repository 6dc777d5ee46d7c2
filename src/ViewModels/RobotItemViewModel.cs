/*
 * View models for a robot screen: one item per robot with its name, model summary and connection
 * state, one option per driver model offered for selection, and one entry per declared point name.
 */
using Plugin.Device.VirtualIndustrialRobot.Models;
using SDM.Plugin.SDK.Robot;
using SDM.UI.Foundation.Mvvm;

namespace Plugin.Device.VirtualIndustrialRobot.ViewModels;

/// <summary>
/// Only Brand, Model, IsConnected and ModelSummary raise change notifications; RobotName is fixed
/// per item.
/// </summary>
public sealed class RobotItemViewModel : ObservableObject
{
    private string _brand;
    private string _model;
    private bool _isConnected;

    public RobotItemViewModel(string robotName, string brand, string model)
    {
        RobotName = robotName;
        _brand = brand;
        _model = model;
    }

    public string RobotName { get; }

    public string Brand
    {
        get => _brand;
        set
        {
            // ModelSummary is derived from Brand and Model, so it is re-announced only when the
            // setter actually changed the value.
            if (SetProperty(ref _brand, value))
                OnPropertyChanged(nameof(ModelSummary));
        }
    }

    public string Model
    {
        get => _model;
        set
        {
            if (SetProperty(ref _model, value))
                OnPropertyChanged(nameof(ModelSummary));
        }
    }

    public bool IsConnected
    {
        get => _isConnected;
        set => SetProperty(ref _isConnected, value);
    }

    public string DisplayName => RobotName;

    /// <summary>
    /// Falls back to Brand alone when Model is blank, e.g. brand "ABB" with model "" shows "ABB",
    /// and with "IRB1200" shows "ABB · IRB1200".
    /// </summary>
    public string ModelSummary => string.IsNullOrWhiteSpace(Model)
        ? Brand
        : $"{Brand} · {Model}";
}

public sealed class RobotModelOptionViewModel
{
    public RobotModelOptionViewModel(RobotModelInfo info)
    {
        Brand = info.Brand;
        Model = info.Model;
        DefaultMode = info.DefaultMode;
        IsAvailable = info.IsAvailable;
        UnavailableReason = info.UnavailableReason;
        // A blank display name falls back to brand and model joined by a space, e.g. "UR UR10e".
        DisplayName = string.IsNullOrWhiteSpace(info.DisplayName)
            ? $"{info.Brand} {info.Model}"
            : info.DisplayName;
    }

    public string Brand { get; }

    public string Model { get; }

    public string DisplayName { get; }

    public RobotExecutionMode DefaultMode { get; }

    public bool IsAvailable { get; }

    public string UnavailableReason { get; }
}

public sealed class RobotPointNameItemViewModel
{
    public RobotPointNameItemViewModel(string pointName)
    {
        PointName = pointName;
    }

    public string PointName { get; }
}
