/*
 * Lists four states for rating a lab value, from Neutral to OutOfRange.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace PraxismanagerV2.Core.Models;

public enum LabValueStatus { Neutral, Optimal, Suboptimal, OutOfRange }
