namespace PelroVik.Contracts.Adapter.V1;

// A feedback input of an adapter; the server names it (using AdapterInputPin = ...) in FeedbackSourceRegistry.cs and uses no member of it.
public sealed class InputPin;
