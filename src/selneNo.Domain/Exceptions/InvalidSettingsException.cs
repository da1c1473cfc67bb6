/*
 * An exception that carries only a message, with no inner exception.
 */
using System.Diagnostics.CodeAnalysis;

namespace selneNo.Domain.Exceptions;

[ExcludeFromCodeCoverage]
public class InvalidSettingsException(string message) : Exception(message);
