/*
 * Event arguments that carry a single DatabaseId value.
 */
namespace OblaRo.Models;

public class DatabaseIdEventArgs(DatabaseId key) : ValueEventArgs<DatabaseId>(key);
