/*
 * Reuses SqlExpressionProvider unchanged; MdbDatabase passes one to its base constructor.
 */
namespace OblaRo.Data;

public class MdbExpressionProvider : SqlExpressionProvider
{
}
