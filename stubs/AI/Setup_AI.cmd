@echo off
rem Stand-in for the AI backend's setup script (Tools/AI/Setup_AI.cmd): the stand-in backend
rem ixtalin_ai.py needs only Python 3 and its standard library, so this makes the Python
rem environment the App expects afterwards (%LOCALAPPDATA%\Ixtalin\AI\venv) and installs nothing.
chcp 65001 >nul
set "VENV=%LOCALAPPDATA%\Ixtalin\AI\venv"
where py >nul 2>nul && (py -3 -m venv "%VENV%") || (python -m venv "%VENV%")
if errorlevel 1 (
    echo Python 3 wurde nicht gefunden. Bitte Python 3 installieren und die Einrichtung erneut starten.
    pause
    exit /b 1
)
echo Python-Umgebung eingerichtet: %VENV%
echo Danach in Ixtalin "Backend prüfen" klicken.
pause
