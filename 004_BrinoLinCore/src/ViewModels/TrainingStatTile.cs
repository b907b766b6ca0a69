/*
 * Holds one statistic's display data: header, value, unit and color key.
 */
namespace BrinoLin.Core.ViewModels;

public record TrainingStatTile(string Header, string Value, string Unit = "", string ColorKey = "");
