/*
 * Declares one RequestClose event for implementers to raise; it carries no data.
 */
using System;

namespace PrilaVio {
    public interface IRequestCloseViewModel {
        event EventHandler RequestClose;
    }
}
