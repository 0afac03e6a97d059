using System;
using System.Runtime.CompilerServices;

namespace msclr
{
	  /// <summary>
    /// ISession smart pointer
    /// </summary>
    class SessionHandle : IDisposable
    {
        private JalviBex.Management.ISession m_handle;

        /// <summary>
        /// SessionHandle class constructor
        /// </summary>
        public SessionHandle() { m_handle = null; }

        /// <summary>
        /// Get function
        /// </summary>
        /// <returns>ISession object</returns>
        public JalviBex.Management.ISession get() 
        {
            return m_handle;
        }

        /// <summary>
        /// Operator member selection
        /// </summary>
        /// <returns>ISession object</returns>
        [SpecialName]
        public JalviBex.Management.ISession op_MemberSelection() 
        {
            return m_handle;
        }

        /// <summary>
        /// Reset function
        /// </summary>
        public void reset()
        {
            reset((JalviBex.Management.ISession)null);
        }

        /// <summary>
        /// Reset function
        /// </summary>
        /// <param name="_new_ptr">ISession object</param>
        public void reset(JalviBex.Management.ISession _new_ptr)
        {
            if (m_handle != _new_ptr)
            {
                if (valid())
                {
                    IDisposable disposable = m_handle as IDisposable;
                    if (disposable != null)
                        disposable.Dispose();
                }
                m_handle = _new_ptr;
            }
        }

        /// <summary>
        /// Free function
        /// </summary>
        private void free()
        {
            if (valid())
            {
                IDisposable disposable = m_handle as IDisposable;
                if (disposable != null)
                    disposable.Dispose();
            }
        }

        /// <summary>
        /// Valid function
        /// </summary>
        bool valid()
        {
            return (m_handle != null);
        }      

        /// <summary>
        /// Dispose function
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
                free();
        }

        /// <summary>
        /// Dispose function
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
   }

  /// <summary>
  /// IMessagePump smart pointer
  /// </summary>
    class MessagePumpHandle : IDisposable
    {
        private JalviBex.Management.IMessagePump m_handle;

        /// <summary>
        /// MessagePumpHandle class constructor
        /// </summary>
        public MessagePumpHandle()
        {
            m_handle = null;
        }

        /// <summary>
        /// Get function
        /// </summary>
        /// <returns>IMessagePump object</returns>
        public JalviBex.Management.IMessagePump get()
        {
            return m_handle;
        }

        /// <summary>
        /// Operator member
        /// </summary>
        /// <returns>IMessagePump object</returns>
        [SpecialName]
        public JalviBex.Management.IMessagePump op_MemberSelection()
        {
            return m_handle;
        }
        

        /// <summary>
        /// Reset function
        /// </summary>
        public void reset()
        {
            reset((JalviBex.Management.IMessagePump)null);
        }

        /// <summary>
        /// Reset function
        /// </summary>
        /// <param name="_new_ptr">IMessagePump object</param>
        public void reset(JalviBex.Management.IMessagePump _new_ptr)
        {
            if (m_handle != _new_ptr)
            {
                if (valid())
                {
                    IDisposable disposable = m_handle as IDisposable;
                    if (disposable != null)
                        disposable.Dispose();
                }
                m_handle = _new_ptr;
            }
        }

        /// <summary>
        /// Free function
        /// </summary>
        private void free()
        {
            if (valid())
            {
                IDisposable disposable = m_handle as IDisposable;
                if (disposable != null)
                    disposable.Dispose();
            }
        }

        /// <summary>
        /// Valid function
        /// </summary>
        bool valid()
        {
            return (m_handle != null);
        }

        /// <summary>
        /// Dispose
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
                free();
        }

        /// <summary>
        /// Dispose
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
    }

  /// <summary>
  /// IOID smart pointer
  /// </summary>
    class OidHandle : IDisposable
    {
        private JalviBex.Management.IOID m_handle;
        
        /// <summary>
        /// OidHandle class constructor
        /// </summary>
        /// <param name="_ptr">IOID object</param>
        public OidHandle(JalviBex.Management.IOID _ptr) { m_handle = _ptr;  }

        /// <summary>
        /// Get function
        /// </summary>
        /// <returns>IOID object</returns>
        public JalviBex.Management.IOID get() 
        {
            return m_handle;
        }

        /// <summary>
        /// Free function
        /// </summary>
        private void free()
        {
            if (valid())
            {
                IDisposable disposable = m_handle as IDisposable;
                if (disposable != null)
                    disposable.Dispose();
            }
        }

        /// <summary>
        /// Valid function
        /// </summary>
        bool valid()
        {
            return (m_handle != null);
        }

        /// <summary>
        /// Dispose function
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
                free();
        }

        /// <summary>
        /// Dispose function
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
    }
}
