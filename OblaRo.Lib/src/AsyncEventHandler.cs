/*
 * Declares event-handler delegates that return a Task, one untyped and one generic.
 */
namespace OblaRo;

public delegate Task AsyncEventHandler(object? sender, EventArgs e);

public delegate Task AsyncEventHandler<in TArgs>(object? sender, TArgs e) where TArgs : EventArgs;
