/*
 * Lets a polling thread talk to the chip only while the gate is open, and lets another thread
 * close the gate knowing that no pass is still running once Reset returns. Reset and RunPass take
 * the same lock, so Reset waits out a pass in progress, and any pass after it sees the event unset
 * and is skipped.
 */
namespace NordaRen.Common
{
    /// <summary>
    /// 芯片轮询的放行信号：Reset返回时没有进行中的轮询，之后轮询不再与芯片通信，直到Set
    /// </summary>
    public class ChipPollGate
    {
        private readonly ManualResetEvent _event;
        // 一轮轮询与Reset互斥
        private readonly object _passLock = new object();

        public ChipPollGate(bool initialState)
        {
            _event = new ManualResetEvent(initialState);
        }

        /// <summary>
        /// 阻断轮询：等进行中的一轮结束后返回
        /// </summary>
        public void Reset()
        {
            lock (_passLock)
            {
                _event.Reset();
            }
        }

        /// <summary>
        /// 恢复轮询
        /// </summary>
        public void Set()
        {
            _event.Set();
        }

        /// <summary>
        /// 等待放行
        /// </summary>
        public void WaitOne()
        {
            _event.WaitOne();
        }

        /// <summary>
        /// 放行时在锁内执行一轮芯片通信；已被阻断则不执行，返回false
        /// </summary>
        public bool RunPass(Action pass)
        {
            lock (_passLock)
            {
                // A zero timeout tests the event without blocking, so a closed gate skips the pass
                // at once.
                if (!_event.WaitOne(0))
                {
                    return false;
                }
                pass();
                return true;
            }
        }
    }
}
