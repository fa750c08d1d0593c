/*
 * Creates a fresh unit of work, which the caller then owns and disposes.
 */
namespace Pos.Core.Abstractions;

public interface IUnitOfWorkFactory
{
    IUnitOfWork Create();
}
