namespace QuaveMex.App.Views;

/// <summary>A Measure body stage: machine id plus its display key pair.</summary>
internal sealed record MeasureStageDef(string Id, string TitleKey, string WhatKey);
