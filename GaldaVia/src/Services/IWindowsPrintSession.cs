/*
 * A disposable print session bound to a Windows printer and its print ticket.
 */
using System;
using System.Printing;
using OblaRo.Devices;
using OblaRo.Printing;

namespace OblaRo.Services
{
	public interface IWindowsPrintSession : IPrintSession, IDisposable
	{
		IWindowsPrinter Printer { get; }
		PrintTicket Ticket { get; }
	}
}
