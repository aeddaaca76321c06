using Newtonsoft.Json;
using System;
using System.Net;
using System.IO;
using System.Windows.Forms;
using System.Threading;

namespace StatisticsCollectionSystemClient
{
    public static class ClientCounter
    {
		#region private
		private static readonly string defaultURL = "https://statistics.example/api/Counters";
		private static readonly string defaultToken = "YOUR_API_TOKEN";
		/// <summary>
		/// Must stay in step with defaultURL and defaultToken; it is built by hand as the JSON that
		/// Options.Pack would produce for the defaults.
		/// </summary>
		private static readonly string defaultOptionsString = "{\"URL\":\"" + defaultURL + "\"" + ",\"Token\":\"" + defaultToken + "\"}";
		private static readonly Options defaultOptions = new Options() { Token = defaultToken, URL = defaultURL };

		#region Instance
		/// <summary>
		/// Null until one of SetOptions or ShowOptions succeeds. Every sender reads URL and Token
		/// from here, so sending earlier throws inside the sender and only lands in LastException.
		/// </summary>
		public static Options GlobalOptions{ get; set; } = null;
        #endregion
        #region Enable and info about product
        /// <summary>
        /// Использовать или нет систему сбора статистики
        /// </summary>
        public static bool IsEnabled { get; set; } = true;
		/// <summary>
		/// Имя продукта
		/// </summary>
		public static string ProductName { get; set; } = null;
		/// <summary>
		/// Устанавливает версию продукта, который отправляется, только если UseStaticProductVersion = true
		/// </summary>
		public static string ProductVersion { get; set; } = null; 
        #endregion
        #region Info about client

        public static string ClientName { get; set; } = null;
        public static string ClientOGRN { get; set; } = null;
        public static string ClientKPP { get; set; } = null;
        #endregion

        #region OtherSetted

        /// <summary>
        /// Устанавливает последнее исключение, которое возникало в sender
        /// </summary>
        public static Exception LastException { get; set; } = null;

        public static string LastResponse { get; set; } = null; 
		#endregion
		#endregion
		#region Instance

		#region SetData
		public static void SetEnableSending(bool isEnable)
		{
			IsEnabled = isEnable;
		}
		public static void SetProduct(string productName, string productVersion)
		{
			ProductName = productName;
			ProductVersion = productVersion;
		}
		public static void SetClient(string clientName, string clientOGRN, string clientKPP)
		{
			ClientName = clientName;
			ClientOGRN = clientOGRN;
			ClientKPP = clientKPP;
		} 
		#endregion
		#region Options
		/// <summary>
		/// Never returns null and never returns an empty URL or Token. Blank input, unparsable JSON
		/// and blank fields each fall back to the defaults field by field.
		/// </summary>
		private static Options CheckParseAndFixOptions(string options)
		{
			Options lOptions = null;
			//Если опций нет, вставляем по умолчанию
			if (String.IsNullOrWhiteSpace(options))
			{
				lOptions = new Options(defaultOptions);
			}
			//иначе пытаемся распарсить и применить опцию
			else
			{
				try
				{
					// Unpack returns null for input such as "null"; the defaults stand in for it.
					lOptions = Options.Unpack(options) ?? new Options(defaultOptions);
				}
				catch(Exception)
				{
					lOptions = new Options(defaultOptions);
				}
			}
			//если после парсинга какое-либо пустое, берем по умолчанию.
			if (String.IsNullOrWhiteSpace(lOptions.Token))
				lOptions.Token = defaultToken;
			if (String.IsNullOrWhiteSpace(lOptions.URL))
				lOptions.URL = defaultURL;
			return lOptions;
		}
        /// <summary>
        /// В результате будет установлена опция либо полученная, либо опция по умолчанию, если не удастся привести полученную
        /// </summary>
		public static void SetOptions(string stringJsonObject)
		{
			try
			{
				Options lOptions = CheckParseAndFixOptions(stringJsonObject);
				GlobalOptions = lOptions;
			}
			catch(Exception exc)
			{
				LastException = exc;
			}
		}
		/// <summary>
		/// Fills blank fields of the caller's object in place, then stores a copy, so later changes
		/// to the argument do not reach GlobalOptions. A null argument ends up in LastException.
		/// </summary>
		public static void SetOptions(Options options)
		{
			try
			{
                if (String.IsNullOrWhiteSpace(options.Token))
                    options.Token = defaultToken;
                if (String.IsNullOrWhiteSpace(options.URL))
                    options.URL = defaultURL;
				GlobalOptions = new Options(options);
			}
			catch (Exception exc)
			{
				LastException = exc;
			}
		}
        /// <summary>
        /// Выводит окно с опциями задания URL и токена. 
        /// Если нажата кнопка ОК - сохраняет изменения, записывает JSON опций в параметр и возвращает true.
        /// Если нажата кнопка Отмена - возвращает false.
        /// При получении несовместимого с опциями объекта или его отстутствии - вставляет опции по умолчанию
        /// </summary>
        public static bool ShowOptions(ref string stringRefOptions)
		{
			try
			{
				Options lOptions = CheckParseAndFixOptions(stringRefOptions);
				using FormOptions lForm = new FormOptions(lOptions);
				//Если нажата кнопка ОК
				if (lForm.ShowDialog() == DialogResult.OK)
				{
					GlobalOptions = new Options(lForm.Options);
					stringRefOptions = lForm.Options.Pack();
					return true;
				}
				//Если нажата кнопка отмена
				else
					return false;
			}
			catch(Exception exc)
			{
				LastException = exc;
				return false;
			}
		}
        #endregion

        #region Methods

        /// <summary>
        /// Отправляет запрос POST с данными о запросе 
        /// Результат отправки не ожидается
        /// </summary>
        public static void SendRequestAsync(CounterRequestTemplate counterRequestTemplate, string computerName, string moduleName, string moduleVersion, double term)
		{
			try
			{
				SendRequestAsync(counterRequestTemplate, computerName, moduleName, moduleVersion, term, null);
			}
			catch { /*не будет обработано исключений*/}
		}
		public static void SendRequestAsync(CounterRequestTemplate counterRequestTemplate, string computerName, string moduleName, string moduleVersion, double term, Client clientForRequest)
		{
			try
			{
                // Checked on the calling thread, so turning sending off afterwards does not stop a
                // thread that has already started.
                if (IsEnabled == false) return;
				//создаем анонимный делегат для отправки
				ThreadStart threadDelegateForSendAsync = () =>
				{
					try
					{
						// If GlobalOptions is null, this line throws NullReferenceException rather
						// than the message below. Either way the error goes to LastException.
						if (GlobalOptions.URL == null) 
							throw new Exception("Не указан URL");
						//В любом случае нужен модуль и продукт
						Module module = new Module(moduleName, moduleVersion);
						Product product = counterRequestTemplate.UseStaticProductVersion ? new Product(ProductName, ProductVersion) : new Product(ProductName, null);
						//Клиент либо статичный либо тот, что передан
						Client client = counterRequestTemplate.UseStaticClient ? new Client(ClientName, ClientOGRN, ClientKPP) : clientForRequest;
						string jsonRequest = null;

						if (counterRequestTemplate.Type == TypeCounter.AverageCounter)
						{
							var request = new ClientRequestAverageCounter(counterRequestTemplate.Name, counterRequestTemplate.Period, counterRequestTemplate.NumberOfPeriods, computerName, counterRequestTemplate.Type, client, product, module, term);
							jsonRequest = JsonConvert.SerializeObject(request);
						}
						else if (counterRequestTemplate.Type == TypeCounter.InstantCounter)
						{
							var request = new ClientRequestInstantCounter(counterRequestTemplate.Name, counterRequestTemplate.Period, counterRequestTemplate.NumberOfPeriods, computerName, counterRequestTemplate.Type, client, product, module, term);
							jsonRequest = JsonConvert.SerializeObject(request);
						}
						else if (counterRequestTemplate.Type == TypeCounter.MaxCounter)
						{
							var request = new ClientRequestMaxCounter(counterRequestTemplate.Name, counterRequestTemplate.Period, counterRequestTemplate.NumberOfPeriods, computerName, counterRequestTemplate.Type, client, product, module, term);
							jsonRequest = JsonConvert.SerializeObject(request);
						}
						else if (counterRequestTemplate.Type == TypeCounter.MinCounter)
						{
							var request = new ClientRequestMinCounter(counterRequestTemplate.Name, counterRequestTemplate.Period, counterRequestTemplate.NumberOfPeriods, computerName, counterRequestTemplate.Type, client, product, module, term);
							jsonRequest = JsonConvert.SerializeObject(request);
						}
						else if (counterRequestTemplate.Type == TypeCounter.RatioCounter)
						{
							// A ratio counter sends only whether term is nonzero. For example, 0
							// gives Positive=false, and both 0.5 and -3 give Positive=true.
							bool isPositive = term != 0;
							var request = new ClientRequestRatioCounter(counterRequestTemplate.Name, counterRequestTemplate.Period, counterRequestTemplate.NumberOfPeriods, computerName, counterRequestTemplate.Type, client, product, module, isPositive);
							jsonRequest = JsonConvert.SerializeObject(request);
						}
						else if (counterRequestTemplate.Type == TypeCounter.SimpleCounter)
						{
							var request = new ClientRequestSimpleCounter(counterRequestTemplate.Name, counterRequestTemplate.Period, counterRequestTemplate.NumberOfPeriods, computerName, counterRequestTemplate.Type, client, product, module);
							jsonRequest = JsonConvert.SerializeObject(request);	
						}
						else if (counterRequestTemplate.Type == TypeCounter.SumCounter)
						{
							var request = new ClientRequestSumCounter(counterRequestTemplate.Name, counterRequestTemplate.Period, counterRequestTemplate.NumberOfPeriods, computerName, counterRequestTemplate.Type, client, product, module, term);
							jsonRequest = JsonConvert.SerializeObject(request);
						}

						// For a type that is not listed above, jsonRequest stays null and a POST
						// with an empty body is still sent.
						WebRequest webRequest = WebRequest.Create(GlobalOptions.URL);//можно без try catch, но просто будет обработано исключение
						webRequest.Method = "POST";
						webRequest.ContentType = "application/json";
						webRequest.Headers.Add("ApiToken", GlobalOptions.Token);
						using (var streamWriter = new StreamWriter(webRequest.GetRequestStream()))
						{
							streamWriter.Write(jsonRequest);
						}
						// GetResponse throws WebException for error statuses, so those end in
						// LastException. The body of a successful response is read and then
						// discarded.
						using (var httpResponse = (HttpWebResponse)webRequest.GetResponse())
						{
							using (var streamReader = new StreamReader(httpResponse.GetResponseStream()))
							{
								string jsonPostResponse = streamReader.ReadToEnd();//если пришел ответ со статусом, например 200, то необработанные нами статусы как 400 не отработают 
							}
						}
					}
					catch (Exception exc)
					{
						LastException = exc;
					}
				};
				//запускаем поток
				new Thread(threadDelegateForSendAsync).Start();
			}
			catch (Exception exc)
			{
				LastException = exc;
			}
		}
        /// <summary>
        /// Returns the response body on success. On failure it returns the exception message,
        /// followed by the server's error body when there is one. It never throws to the caller.
        /// </summary>
        public static string SendRequestCheckConnection()
        {
            string pageContent = null;
            try
            {
                if (String.IsNullOrWhiteSpace(GlobalOptions.URL))
                {
                    throw new Exception("Не указан URL");
                }
                // Sends a GET to the same address that counters are posted to, with the same
                // ApiToken header.
                WebRequest webRequest = WebRequest.Create(GlobalOptions.URL);
                webRequest.Method = "GET";
                webRequest.ContentType = "application/json";
                webRequest.Headers.Add("ApiToken", GlobalOptions.Token);
                using (var httpResponse = (HttpWebResponse)webRequest.GetResponse())
                {
                    using (var streamReader = new StreamReader(httpResponse.GetResponseStream()))
                    {
                        pageContent = streamReader.ReadToEnd();
                        //Если не сработало исключение, значит все ок, просто дальше будет return pageContent
                    }
                }
            }
            catch (WebException webExc)
            {
                try
                {
                    LastException = webExc;
                    Stream receiveStream = null;
                    //Если содержимое исключения не содержит ответа, возвращаем сообщение исключения
                    if (webExc.Response == null || (receiveStream = webExc.Response.GetResponseStream()) == null)
                        return webExc.Message;
                    //Если есть ответ, добавляем его в pageContent
                    using (var streamReader = new StreamReader(receiveStream))
                    {
                        pageContent = streamReader.ReadToEnd();
                    }
                    return webExc.Message + "\n" + pageContent;
                }
                catch(Exception exc)
                {
                    LastException = exc;
                    return exc.Message;
                }
            }
            catch(Exception exc)
            {
                LastException = exc;
                return exc.Message;
            }
            return pageContent;
		} 


        #endregion
        #endregion

    }
}
