// Ejemplo que hace la parte del programa anfitrion COM: lee peticiones de la entrada estandar, una por
// linea, como pares nombre=valor separados por espacios, asigna las propiedades de un EMVStreamRequest
// por su nombre, como lo hace un cliente COM, llama sendData() e imprime la respuesta en XML.
using System;
using System.Reflection;

namespace PELNODEX.EMV.InteropStream.Example
{
    class Program
    {
        static void Main()
        {
            EMVStreamRequest request = new EMVStreamRequest();
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                foreach (string pair in line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    int separator = pair.IndexOf('=');
                    PropertyInfo property = typeof(EMVStreamRequest).GetProperty(pair.Substring(0, separator));
                    string value = pair.Substring(separator + 1);
                    property.SetValue(request, property.PropertyType == typeof(bool) ? (object)bool.Parse(value) : value);
                }
                Console.WriteLine(request.sendData());
            }
        }
    }
}
