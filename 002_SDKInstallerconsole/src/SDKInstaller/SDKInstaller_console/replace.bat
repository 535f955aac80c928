@echo off
rem Copia los archivos del paquete extraido (%1) sobre la instalacion (%2), con subcarpetas.
xcopy %1 %2 /E /Y /I
