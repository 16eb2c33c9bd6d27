/*
 * A data-free message; SendDeleted shares one instance among all matching handlers.
 */
namespace OblaRo.Messaging;

public class RecordDeletedDataMessage : Message
{
}
