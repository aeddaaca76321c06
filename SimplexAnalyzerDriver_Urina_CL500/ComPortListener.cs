using System;
using System.IO.Ports;
using System.Threading;

namespace SimplexAnalyzerDriver_Urina_CL500
{
	/// <summary>
	/// Общая логика чтения сообщений из COM-Порта. Читает сообщения, отправляемые анализатором.
	/// 
	/// Обертка вокруг SerialPort, сделана для того, чтобы абстрагироваться от особенностей отдельных анализаторов,
	/// а также добавить функционал по логированию чтения сообщений.
	/// </summary>
	public class ComPortListener
	{
		// Название модуля взаимодействи с анализаторами.
		string moduleName = string.Empty;



		// Включение/выключение логирования получаемых сообщений от анализатора.
		bool saveAllMessages = true;



		// Событие ошибки.
		public delegate void OnExceptionDelegate(Exception _Exception);
		public event OnExceptionDelegate OnException;



		// Событие получения сообщения.
		public delegate void OnMessageReceivedDelegate(byte[] _Message);
		public event OnMessageReceivedDelegate OnMessageReceived;



		// Признак начала прослушивания.
		bool isStarted = false;

		// Сам ком-порт.
		SerialPort serialPort;

		// Используется потомучто инструментом ничего нельзя передавать, надо просто читать.
		Thread treadReadCycle;


		/// <summary>
		/// Было начало прослушивания.
		/// </summary>
		public bool IsStarted
		{
			get
			{
				return isStarted;
			}
		}



		// Последняя ошибка.
		Exception lastException = new("Неизвестная ошибка");
		public Exception LastException
		{
			get
			{
				return lastException;
			}

			// An error is raised only when its message differs from the previous one, so repeated
			// failures while reconnecting are reported once until a different error occurs.
			set
			{
				// Коннект к ком порту может возникать через перерывы, и чтобы ошибку не генерить несколько раз, нужно отслеживать дубляж.
				if (value != null)
					if (lastException == null || lastException.Message != value.Message)
						OnException.Invoke(value);

				// A null value is replaced, so LastException never returns null.
				lastException = value ?? new Exception("Неизвестная ошибка");
			}
		}



		/// <summary>
		/// Конструктор. Устанавливает дефолтные обработчики событий (лучше переопределить).
		/// </summary>
		/// <param name="_ModuleName"></param>
		public ComPortListener(string _ModuleName)
		{
			moduleName = _ModuleName;

			// Empty default handlers keep both events non-null, so Invoke can be called without a
			// null check.
			OnException += new(ComPortListener_OnException);
			OnMessageReceived += new(ComPortListener_OnMessageReceived);
		}



		/// <summary>
		/// Событие получения сообщения по умолчанию. Переопределить.
		/// </summary>
		/// <param name="_Message"></param>
		private void ComPortListener_OnMessageReceived(byte[] _Message)
		{
			
		}



		/// <summary>
		/// Событие ошибки по умолчанию. Переопределить.
		/// </summary>
		/// <param name="_Exception"></param>
		private void ComPortListener_OnException(Exception _Exception)
		{
			
		}



		/// <summary>
		/// Старт чтения.
		/// </summary>
		/// <param name="_PortName"></param>
		/// <param name="_BaudRate"></param>
		/// <param name="_Parity"></param>
		/// <param name="_DataBits"></param>
		/// <param name="_StopBits"></param>
		/// <returns>Если все ок - true, иначе false.</returns>
		public bool Start(string _PortName, int _BaudRate, Parity _Parity, int _DataBits, StopBits _StopBits)
		{
			try
			{
				// Если уже было открытие, закрываем.
				if (IsStarted)
					Stop();

				// Выставляем признак.
				isStarted = true;

				// Создаем его.
				serialPort = new SerialPort(_PortName, _BaudRate, _Parity, _DataBits, _StopBits);

				// Фикс ошибки, https://stackoverflow.com/a/16275533/18194595
				serialPort.ReadBufferSize = 1000;

				// Открытие с-порта.
				serialPort.Open();

				// Запуск потока процесса чтения сообщений.
				treadReadCycle = new Thread(ReadCycle);
				// The read thread is started after the port is open; ReadCycle returns at once if
				// there is no port.
				treadReadCycle.Start();

				return true;
			}
			catch (Exception ex)
			{
				// The flag is cleared before the error is raised, so handlers already see the
				// listener as stopped.
				isStarted = false;

				// Прям событием вызываем.
				LastException = new Exception("Ошибка открытия COM порта: " + ex.Message);

				return false;
			}
		}



		/// <summary>
		/// Остановка чтения.
		/// </summary>
		public void Stop()
		{
			// Снимаем признак работы.
			isStarted = false;

			// Errors while interrupting or closing are swallowed so that Stop always finishes and
			// always waits before returning.
			try
			{
				if (treadReadCycle != null)
				{
					// Завершение чтения.
					// Только как-то с костылями, иначе не отлавливать исключения при попытке подключения к каждому из портов.
					// https://stackoverflow.com/questions/25280720/interrupt-interrupting-a-thread-that-is-executing-a-long-operation-that-i-recei
					try
					{
						// Если прервать - то в блоке catch(Exception ex) все сломается, как это переделать - без понятия в целом.
						// Без Interrupt все работает, но закрытие порта ждется долгий таймаут раз за разом пока не кончится серия подключений.
						treadReadCycle.Interrupt();
					}
					catch (ThreadInterruptedException) { }
				}
				
				// Закрытие с-порта.
				if (serialPort != null && serialPort.IsOpen)
					serialPort.Close();
			}
			catch (Exception) { }

			// Задержка, чтобы порт успел закрыться.
			// Если этого не делать - то при открытии порта возможно будет ошибка, однако в целом все будет неплохо работать, при следующем цикле переоткроет.
			Thread.Sleep(5000);
		}



		/// <summary>
		/// Процедура, в которой происходит чтение. В потоке.
		/// </summary>
		void ReadCycle()
		{
			// Последовательность байтов, размер должен быть больше, чем получится 
			byte[] receive = new byte[1000];

			if (serialPort == null)
				return;

			// The stop flag is checked only between messages; while waiting for the first byte the
			// inner loop keeps polling until data arrives or the port access throws.
			while (true)
			{
				// Выход из процедуры.
				if (isStarted == false)
					break;

				try
				{
					// Ожидание получения в буфер данных.
					while (serialPort.BytesToRead == 0)
						Thread.Sleep(500);

					// Сюда пишем результатом всех текущий прочитываемых данных.
					byte[] buffer = new byte[0];

					// Цикл чтения посимвольной передачи данных из последовательного порта.
					while (serialPort.BytesToRead > 0)
					{


						// Чтение данных из порта в массив с начала массива, не больше его длины.
						int count = Math.Min(serialPort.BytesToRead, receive.Length);
						// Read may return fewer bytes than requested; only the returned count is
						// appended, so the buffer never holds stale bytes from an earlier read.
						count = serialPort.Read(receive, 0, count);

						// Смена длины в массиве с целевым результатом.
						byte[] _buffer = new byte[buffer.Length + count];

						// Копирование старого массива
						Array.Copy(buffer, 0, _buffer, 0, buffer.Length);

						// Копирование нового массива
						Array.Copy(receive, 0, _buffer, buffer.Length, count);

						// Each read grows the buffer by copying it, e.g. 10 bytes held plus 7 read
						// gives a new 17-byte array.
						buffer = _buffer;



						// костылик 
						Thread.Sleep(300);
					}


					// Лог сообщения
					if (saveAllMessages && buffer != null && buffer.Length > 0)
					{
						// The text form is for reading only; bytes that are not valid UTF-8 may be
						// lost there, and the base64 copy keeps the exact bytes.
						string str = System.Text.Encoding.UTF8.GetString(buffer);
						string strBase64 = System.Convert.ToBase64String(buffer);

						string logText = $"Сообщение от {moduleName}:\r\n{str}\r\n\r\nСообщение от {moduleName} (base64):\r\n{strBase64}";
						var bytesToSave = System.Text.Encoding.UTF8.GetBytes(logText);

						// The timestamp has millisecond precision, so each message gets its own
						// file unless two arrive within the same millisecond.
						SimplexAnalyzersCommon.Logger.SaveFile(moduleName, "ReceivedMessage_" + System.DateTime.Now.ToString("yyyy_MM_dd_HH_mm_ss_fff") + ".txt", ref bytesToSave);
					}



					// Вызываем событиет о том, что сообщение получено.
					if (buffer != null)
						OnMessageReceived.Invoke(buffer);
				}
				catch (Exception ex)
				{
					// Если остановка, то не обрабатываем ошибки.
					if (isStarted)
					{
						// Прям событием вызываем.
						LastException = new Exception("Ошибка чтения COM порта: " + ex.Message);
					}
				}
			}
		}
	}
}
